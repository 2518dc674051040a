using System;

namespace Ceville
{
    public class Randomizer
    {
        public Randomizer()
        {
            
        }

        public int RandomInt(int low,int high)
        {
            Random rand = new Random();
            // Next treats high as exclusive, so results run from low to high - 1.
            int j = rand.Next(low, high);

            return j;

        }
    }
}
