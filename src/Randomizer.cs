/*
 * Returns integers in [low, high) from one static Random that every instance shares.
 */
using System;

namespace Ceville
{
    public class Randomizer
    {
        private static readonly Random sharedRand = new Random();

        public Randomizer()
        {
            
        }

        public int RandomInt(int low,int high)
        {
            int j = sharedRand.Next(low, high);

            return j;

        }
    }
}
