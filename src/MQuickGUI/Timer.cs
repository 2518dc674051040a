/*
 * Returns the current UTC time as whole seconds counted from 1970.
 */
using System;
namespace MQuickGUI
{
	public class Timer
	{
		const long ticks1970 = 621355968000000000;
		public static int time(Timer t)
		{
			return (int)((DateTime.UtcNow.Ticks - ticks1970)/10000000);
		}
	}
}
