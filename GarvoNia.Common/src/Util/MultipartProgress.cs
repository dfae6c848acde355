/*
 * Tracks several Progress objects under caller-chosen keys in a Hashtable and combines their
 * percentages into one value. Lookups by a key that was never added throw ArgumentException.
 */
using System;
using System.Collections;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// Summary description for MultipartProgress.
	/// </summary>
	public class MultipartProgress
	{
		public MultipartProgress()
		{
		}

		/// <summary>
		/// Hashtable.Add throws if the key is already present.
		/// </summary>
		public void Add(object key, Progress progress)
		{
			_htProgress.Add(key, progress);
		}

		public void Remove(object key)
		{
			_htProgress.Remove(key);
		}

		public Progress GetProgress(object key)
		{
			if (!_htProgress.Contains(key))
				throw new ArgumentException();

			return (Progress)_htProgress[key];
		}

		public void SetCurrent(object key, long current)
		{
			if (!_htProgress.Contains(key))
				throw new ArgumentException();

			((Progress)_htProgress[key]).Current = current;
		}

		public double GetValue(object key)
		{
			if (!_htProgress.Contains(key))
				throw new ArgumentException();

			return ((Progress)_htProgress[key]).Value;
		}

		/// <summary>
		/// Unweighted mean of the parts' percentages, e.g. parts at 50 and 100 give 75. With no
		/// parts it is 0/0, which is NaN.
		/// </summary>
		public double Value
		{
			get
			{
				double ret = 0;
				foreach (Progress progress in _htProgress.Values)
				{
					ret += progress.Value;
				}
				return (ret / _htProgress.Count);
			}
		}

		private Hashtable _htProgress = new Hashtable();
	}
}
