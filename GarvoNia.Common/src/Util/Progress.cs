/*
 * Holds a named unit of work with a fixed total and a current count, and reports progress as a
 * percentage.
 */
using System;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// Summary description for Progress.
	/// </summary>
	public class Progress
	{
		public Progress(string name, string description, long total, object user1)
		{
			_name = name;
			_description = description;
			_user1 = user1;
			_total = total;
		}

		public double Value
		{
			// E.g. 25 of 200 gives 12.5. A zero total gives NaN or infinity.
			get { return ((double)_current*100/_total); }
		}

		public long Current
		{
			get { return _current; }
			set 
			{ 
				// Values above the total throw, and negative values are not checked.
				if (value > _total) 
					throw new ArgumentOutOfRangeException();
				else
					_current = value;
			}
		}

		public string Name
		{
			get { return _name; }
		}

		public string Description
		{
			get { return _description; }
		}

		public object User1
		{
			get { return _user1; }
		}

		private long _total;
		private long _current = 0;
		private string _name = string.Empty;
		private string _description = string.Empty;
		private object _user1;
	}
}
