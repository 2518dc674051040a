// Stand-in for DirectShow.NET (namespace DShowNET): the pin look-up helper the movie texture uses.

namespace DShowNET
{
	public class DsUtils
	{
		private const int S_OK = 0;
		private const int E_FAIL = unchecked((int)0x80004005);

		/// <summary>
		/// The num-th pin (counted from 1) of the filter that has the given direction. Returns
		/// S_OK, or E_FAIL with a null pin when the filter has fewer such pins.
		/// </summary>
		public static int GetPin(IBaseFilter filter, PinDirection direction, int num, out IPin pin)
		{
			pin = null;
			IEnumPins pins;
			int hr = filter.EnumPins(out pins);
			if (hr < 0)
				return hr;

			IPin[] next = new IPin[1];
			int fetched;
			while (pins.Next(1, next, out fetched) == S_OK && fetched == 1)
			{
				PinDirection pinDirection;
				if (next[0].QueryDirection(out pinDirection) == S_OK && pinDirection == direction && --num == 0)
				{
					pin = next[0];
					return S_OK;
				}
			}
			return E_FAIL;
		}
	}
}
