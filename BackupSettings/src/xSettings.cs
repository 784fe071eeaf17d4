using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace BackupSettings
{
	public class xSettings : System.IDisposable
	{
		#region Quick Indexer Hackery to get/set values dynamically


		/// <summary>
		/// Reads and writes a property by its name through reflection. An unknown name throws
		/// because GetProperty returns null.
		/// </summary>
		public object this[string propertyname]
		{
			get {
				Type t = this.GetType();
				return t.GetProperty(propertyname).GetValue(this, null);
			}
			set {
				Type t = this.GetType();
				t.GetProperty(propertyname).SetValue(this, value, null);
			}
		}
		#endregion

		public class UserCredentials
		{
			private string _user;
			private string _pass;

			public UserCredentials()
			{

			}

			/// <summary>
			/// Expects the "user~pass" form that ToString writes. Text without '~' throws
			/// IndexOutOfRangeException.
			/// </summary>
			public UserCredentials(string sCred)
			{
				this.User = sCred.Split('~')[0];
				this.Pass = sCred.Split("~".ToCharArray(), 2)[1];
			}

			public UserCredentials(string user, string pass)
			{
				this.User = user;
				this.Pass = pass;
			}

			public string User
			{
				get { return _user; }
				set { _user = value; }
			}

			public string Pass
			{
				get { return _pass; }
				set { _pass = value; }
			}

			public override string ToString()
			{
				return string.Format("{0}~{1}",User,Pass); 
			}

		}

		public class Time
		{
			private int _h=0;

			public int Hour
			{
				get { return _h; }
				set { _h = value; }
			}

			private int _m=0;

			public int Minute
			{
				get { return _m; }
				set { _m = value; }
			}

			public Time(int hour, int minute)
			{
				this.Hour = hour;
				this.Minute = minute;
			}

			/// <summary>
			/// Accepts H:MM or HH:MM with hours 0 to 23, so "9:05" gives 9 and 5. Anything else
			/// goes to DateTime.Parse under the current culture, for example "9:30 PM" gives 21 and
			/// 30, and that parse throws if it cannot read the text.
			/// </summary>
			public Time(string time)
			{
				System.Text.RegularExpressions.Regex rg = new System.Text.RegularExpressions.Regex(@"(^[0-9]\:[0-5][0-9]$)|(^[0-1][0-9]\:[0-5][0-9]$)|(^[2][0-3]\:[0-5][0-9]$)");
				bool done = false;
				try
				{
					if (rg.IsMatch(time))
					{
						int ndx = time.IndexOf(':');
						string shour = time.Substring(0, ndx);
						string sminute = time.Substring(ndx + 1);
						this.Hour = int.Parse(shour);
						this.Minute = int.Parse(sminute);
						done = true;
					}
				}
				catch (Exception ex) { }
				if (!done)
				{
					System.DateTime dt = System.DateTime.Parse(time);
					this.Hour = dt.Hour;
					this.Minute = dt.Minute;
					done = true;
				}

				if(!done) throw new Exception(string.Format("Unable to parse Time from string ('{0}')",time));

			}


			/// <summary>
			/// Hours are unpadded and minutes are padded to two digits, so Time(9,5) gives "9:05".
			/// The string constructor's pattern accepts this form, so saved times load back
			/// unchanged.
			/// </summary>
			public override string ToString()
			{
				return string.Format("{0}:{1}", Hour.ToString(), Minute.ToString().PadLeft(2, '0'));
			}
		}

		private string _ServerName = null;

		public string Server
		{
			get { return _ServerName; }
			set { _ServerName = value; }
		}

		private string _dbName = null;

		public string Database
		{
			get { return _dbName; }
			set { _dbName = value; }
		}

		private string _BackupPath = null;

		public string BackupPath
		{
			get { return _BackupPath; }
			set { _BackupPath = value; }
		}

		private int _RetainValue;

		/// <summary>
		/// Backup file retention. value = 0 means no retention, -1 = no limit
		/// </summary>
		public int RetainValue
		{
			get { return _RetainValue; }
			set { _RetainValue = value; }
		}


		private bool _bIncSamples = false;
		/// <summary>
		/// Boolean flag indicating whether to include sample data tables
		/// </summary>
		public bool IncludeSample
		{
			get { return _bIncSamples; }
			set { _bIncSamples = value; }
		}

		private bool _bCompress = false;

		/// <summary>
		/// Boolean flag indicating whether to compress backups
		/// </summary>
		public bool CompressBackup
		{
			get { return _bCompress; }
			set { _bCompress = value; }
		}

		private bool _bSunday = false;

		
		public bool Sunday
		{
			get { return _bSunday; }
			set { _bSunday = value; }
		}


		private bool _bMonday;

		/// <summary>
		/// Boolean flag indicating if today is to run.
		/// </summary>
		public bool Monday
		{
			get { return _bMonday; }
			set { _bMonday = value; }
		}

		private bool _bTuesday;

		/// <summary>
		/// Boolean flag indicating if today is to run.
		/// </summary>
		public bool Tuesday
		{
			get { return _bTuesday; }
			set { _bTuesday = value; }
		}

		private bool _bWednesday;

		/// <summary>
		/// Boolean flag indicating if today is to run.
		/// </summary>
		public bool Wednesday
		{
			get { return _bWednesday; }
			set { _bWednesday = value; }
		}

		private bool _bThursday;

		/// <summary>
		/// Boolean flag indicating if today is to run.
		/// </summary>
		public bool Thursday
		{
			get { return _bThursday; }
			set { _bThursday = value; }
		}

		private bool _bFriday;

		/// <summary>
		/// Boolean flag indicating if today is to run.
		/// </summary>
		public bool Friday
		{
			get { return _bFriday; }
			set { _bFriday = value; }
		}

		private bool _bSaturday = false;

		/// <summary>
		/// Boolean flag indicating if today is to run.
		/// </summary>
		public bool Saturday
		{
			get { return _bSaturday; }
			set { _bSaturday = value; }
		}


		private UserCredentials _UserCredentials = null;

		/// <summary>
		/// Database usercredentials for backup
		/// </summary>
		public UserCredentials Credentials
		{
			get { return _UserCredentials; }
			set { _UserCredentials = value; }
		}
		
		private List<Time> _BackupTimes = null;

		/// <summary>
		/// Times of day, if set at file runs
		/// </summary>
		public List<Time> BackupTimes
		{
			get { return _BackupTimes; }
			set { _BackupTimes = value; }
		}

		private Time _StartTime = null;

		/// <summary>
		/// When daily backups start if no specified times
		/// </summary>
		public Time WorkDayStart
		{
			get { return _StartTime; }
			set { _StartTime = value; }
		}

		private Time _EndTime = null;

		/// <summary>
		/// When the daily interval backup ends - doesnt matter if fixed backup times set
		/// </summary>
		public Time WorkDayEnd
		{
			get { return _EndTime; }
			set { _EndTime = value; }
		}

		private int _iOption = 0;

		/// <summary>
		/// When are daily backups relevant
		/// 0=Start of day, so only one backup at beginning of day
		/// 1=Throughout the day at intervals specified in dbackup svc eg at 15 minute intervals
		/// Applies to Weekends and Weekdays, so if its start and end of the day, you must design your interval carefully.
		/// </summary>
		public int DailyOption
		{
			get { return _iOption; }
			set { _iOption = value; }
		}


		private bool _iWork = false;
		/// <summary>
		/// 0 = All Times based on timer interval
		/// 1 = Only during hours 0800 -1700
		/// </summary>
		public bool DuringWorkHours
		{
			get { return _iWork; }
			set { _iWork = value; }
		}


		public xSettings()
		{
			BackupTimes = new List<Time>();
		}

		/// <summary>
		/// Defaults are set first and then overwritten by each readable setting. A setting that
		/// fails to parse is skipped, and its default stays.
		/// </summary>
		public xSettings(System.Xml.Linq.XElement xele)
		{
			this.BackupTimes = new List<Time>();
			this.Credentials = new UserCredentials();
			this.Server = "LocalHost\\North40Systems";
			this.Database = "OfficeToolsPro";
			this.BackupPath = "";
			this.RetainValue = -1;

			this.IncludeSample = false;
			this.CompressBackup = true;

			this.Sunday = false;
			this.Monday = true;
			this.Tuesday = true;
			this.Wednesday = true;
			this.Thursday = true;
			this.Friday = true;
			this.Saturday = false;

			this.WorkDayEnd = new Time(17, 0); //5pm
			this.WorkDayStart = new Time(9, 0); //9am
			this.DailyOption = 0;
			this.DuringWorkHours = false;

			this.Credentials = new UserCredentials();

			foreach (System.Xml.Linq.XElement setting in xele.Elements())
			{
				try{
					// The property is found by the first attribute, which Save always writes as
					// Name, and its type is taken from the current value rather than the
					// declaration. A property with a null default throws here, and the catch skips
					// that setting, so every loadable property needs a non-null default set above.
					Type et = this[setting.FirstAttribute.Value].GetType();
					// Any setting with child elements is read as backup times, whatever its Name
					// says.
					if (setting.Elements().Count() > 0)
					{
						//array of >=1
						foreach(System.Xml.Linq.XElement subsetting in setting.Elements()){
							try
							{
								string strTime = subsetting.Value;
								// Empty Time entries are ignored. An unparseable entry is dropped
								// on its own without losing the others.
								if (strTime.Length > 0)
								{
									this.BackupTimes.Add(new Time(strTime));
								}
							}
							catch (Exception exs) { }
						}
					}
					else
					{
						if (et == typeof(int))
						{
							// int.Parse throws on non-numeric text, and the default is kept.
							this[setting.FirstAttribute.Value] = int.Parse(setting.Value);
						}

						if (et == typeof(string))
						{
							this[setting.FirstAttribute.Value] = setting.Value;
						}

						if (et == typeof(bool))
						{
							this[setting.FirstAttribute.Value] = ParseBool(setting.Value);
						}

						if (et == typeof(Time))
						{
							this[setting.FirstAttribute.Value] = new Time(setting.Value);
						}

						if (et == typeof(UserCredentials))
						{
							string v = setting.Value;
							// An empty value keeps the blank credentials set above.
							if (v.Length > 0)
							{
								UserCredentials uc = new UserCredentials(v);
								this.Credentials = uc;
							}
						}
					}
				}catch(Exception ex){}
			}
			// An empty value in the XML would otherwise replace these defaults with empty strings.
			if (this.Server == "") this.Server = "LocalHost\\North40Systems";
			if (this.Database == "") this.Database = "OfficeToolsPro";
			// If no backup times are listed or none parse, a single 22:00 run is used.
			if (this.BackupTimes.Count() == 0) this.BackupTimes.Add(new Time(22, 0));
		}


		/// <summary>
		/// Writes one Setting element per public property, with Name first so the loader's
		/// FirstAttribute finds it. A property that is null or cannot be read without an index
		/// throws, and the catch leaves it out of the output.
		/// </summary>
		public System.Xml.Linq.XElement Save()
		{
			System.Xml.Linq.XElement xRoot = new System.Xml.Linq.XElement(System.Xml.Linq.XName.Get("SettingsRoot"));

			Type t = typeof(xSettings);
			
			//foreach setting
			foreach(System.Reflection.PropertyInfo pi in t.GetProperties()){
				try
				{
					System.Xml.Linq.XElement xsetting = new System.Xml.Linq.XElement(System.Xml.Linq.XName.Get("Setting"));
					xsetting.SetAttributeValue(System.Xml.Linq.XName.Get("Name"), pi.Name);
					// Records the runtime type only. The loader does not read this attribute.
					xsetting.SetAttributeValue(System.Xml.Linq.XName.Get("serializeAs"), this[pi.Name].GetType().ToString());
					if (pi.Name == "BackupTimes")
					{
						//array - do foreach
						foreach (Time bt in this.BackupTimes)
						{
							System.Xml.Linq.XElement ev = new System.Xml.Linq.XElement(System.Xml.Linq.XName.Get("Time"));
							ev.Value = bt.ToString();
							xsetting.Add(ev);
						}
					}
					else
						xsetting.Value = this[pi.Name].ToString();
					xRoot.Add(xsetting);
				}
				catch (Exception ex) { }
			}


			return xRoot;

		}

		/// <summary>
		/// Treats "1", "-1" and "true" in any case as true. Every other value, including "0" and
		/// "yes", is false.
		/// </summary>
		public bool ParseBool(string v)
		{
			if (v == "1") return true;
			else if (v == "-1") return true;
			else if (v.ToLower() == "true") return true;
			else return false;
		}

		#region Destructor and IDispose implementation
		private bool isDisposed = false;
		private bool disposing = false;
		/// <summary>
		/// Repeat calls do nothing. Dispose only drops references and holds no other resources.
		/// </summary>
		public void Dispose()
		{
			if (!isDisposed && !disposing)
			{
				disposing = true;
				if (_BackupTimes != null) _BackupTimes.Clear();
				if (_BackupTimes != null) _BackupTimes = null;
				if (_ServerName != null) _ServerName = null;
				if (_dbName != null) _dbName = null;
				if (_BackupPath != null) _BackupPath = null;
				if (_UserCredentials != null) _UserCredentials = null;
				this.isDisposed = true;
				disposing = false;
			}
		}

		#endregion
	}
}
