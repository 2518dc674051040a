using System;

namespace Ceville.WELTEREN {
	/// <summary>
	/// A random Interest time is computed between a defined min and max value.
	/// When the timer reaches zero, the object becomes un-interesting.
	/// </summary>
	[Serializable()]
	public class Interest {
		private float currentInterestTime, currentWarmupTime;
		private float minInterestTime, maxInterestTime, interestWarmupTime;

		/// <summary>
		/// Interest constructor.
		/// </summary>
		/// <param name="minInterestTime">Minimum interest time in seconds.</param>
		/// <param name="maxInterestTime">Maximum interest time in seconds.</param>
		/// <param name="interestWarmupTime">Minimum interest time between the first focus to the target and the return in seconds.</param>
		public Interest(float minInterestTime, float maxInterestTime, float interestWarmupTime) {
			this.minInterestTime = minInterestTime;
			this.maxInterestTime = maxInterestTime;
			this.interestWarmupTime = interestWarmupTime;
			// Starts between -0.01 and 0, so Interesting is false and each target gets a small
			// random curiosity that breaks ties.
			currentInterestTime = -0.01f * (float)random.NextDouble();
			currentWarmupTime = 0f;
		}

		/// <summary>
		/// Common random gainer.
		/// </summary>
		private static System.Random random = new System.Random();
		
		/// <returns>	True if the object is in interest time phase after the interest warmup time.	</returns>
		public bool InWarmup {
			get {
				return currentWarmupTime > 0f;
			}
		}

		/// <returns>	True if a interest time is running and triggers.	</returns>
		public bool Interesting {
			get {
				return currentInterestTime > 0f;
			}
		}

		/// <returns>	Gets the negative time for which the object is interesting.	</returns>
		public virtual float Curiosity {
			get {
				// Once an interest runs out, the time keeps falling below zero, so curiosity grows
				// with the time since the target was last looked at.
				return -currentInterestTime;
			}
		}

		/// <summary>
		/// Ends the current interest.
		/// </summary>
		public void LooseInterest() {
			// Curiosity restarts from 0 and then grows again.
			currentInterestTime = 0f;
		}

		/// <summary>
		/// Sets a new interest time and starts warmup.
		/// </summary>
		public void StartInterest() {
			// Warmup is included in the interest time. With min 2, max 5, warmup 1 and random 0.5:
			// 0.5 * 3 + 2 + 1 = 4.5 s.
			currentInterestTime = (float)random.NextDouble() * (maxInterestTime - minInterestTime) + minInterestTime + interestWarmupTime;
			currentWarmupTime = interestWarmupTime;
		}

		/// <summary>
		/// Add a count up or count down time if object is interesting.
		/// </summary>
		/// <param name="time">Positive time value in seconds.</param>
		public void AddTime(float time) {
			currentInterestTime -= time;
			// Both timers always count down, even after reaching zero.
			currentWarmupTime -= time;
		}
	}
}
