/*
 * Holds the backup settings in memory and converts them to and from an XElement of Setting
 * children, each with a Name attribute, a serializeAs type attribute and the value as text. The
 * XElement constructor sets defaults first. It then finds each child's property by name through
 * the string indexer and picks a parse from the type of that property's current value. Save walks
 * the public properties by reflection and writes the same shape back, with credentials as
 * "User~Pass" and times as Time children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;


namespace Office_Tools_Database_Backup.Data
{
    /// <summary>
    /// Object to handle settings stored in local Settings.xml file.
    /// </summary>
    internal class xSettings : IDisposable
    {
        #region Properties
        /// <summary>
        /// Gets or sets a property by name through reflection, boxing value types. For an unknown
        /// name GetProperty returns null and the call throws NullReferenceException, which the
        /// XElement constructor's catch turns into skipping that setting.
        /// </summary>
        public object this[string propertyname]
        {
            get
            {
                Type myType = this.GetType();
                return myType.GetProperty(propertyname).GetValue(this, null);
            }
            set
            {
                Type myType = this.GetType();
                myType.GetProperty(propertyname).SetValue(this, value, null);
            }
        }

        public string Server { get; set; }
        public string Database { get; set; }
        public string BackupPath { get; set; }
        public int RetainValue { get; set; }
        public bool IncludeSample { get; set; }
        public bool CompressBackup { get; set; }
        public bool Sunday { get; set; }
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public UserCredentials Credentials { get; set; }
        /// <summary>
        /// Times of day the service compares against the clock each minute; every time applies to
        /// each weekday whose flag is set.
        /// </summary>
        public List<Time> BackupTimes { get; set; }
        #endregion

        #region Members
        /// <summary>
        /// disposing blocks re-entry while Dispose runs; isDisposed turns later calls into no-ops.
        /// </summary>
        private bool isDisposed = false;
        private bool disposing = false;
        #endregion


        #region classes
        /// <summary>
        /// Hold Credentials for a specific connection
        /// </summary>
        public class UserCredentials
        {
            #region Properties
            public string User { get; set; }
            public string Pass { get; set; }
            #endregion

            #region Accessors
            /// <summary>
            /// Creates empty Creds.
            /// </summary>
            public UserCredentials()
            {

            }

            /// <summary>
            /// Assigns Creds from String
            /// </summary>
            public UserCredentials(string sCred)
            {
                // Expects "User~Pass" as written by ToString. A string without '~' throws
                // IndexOutOfRangeException, leaving the constructor's default credentials. The
                // user ends at the first '~'; the password keeps any later ones.
                this.User = sCred.Split('~')[0];
                this.Pass = sCred.Split("~".ToCharArray(), 2)[1];
            }

            /// <summary>
            /// Assigns Creds from variables.
            /// </summary>
            /// <param name="user"></param>
            /// <param name="pass"></param>
            public UserCredentials(string user, string pass)
            {
                this.User = user;
                this.Pass = pass;
            }
            #endregion

            #region Overrides
            /// <summary>
            /// Joins with '~' so the string constructor can split it back; a null User or Pass is
            /// written as an empty part.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}~{1}", this.User, this.Pass);
            }
            #endregion
        }
        /// <summary>
        /// Hour and minute of a scheduled backup.
        /// </summary>
        public class Time
        {
            #region Properties
            public int Hour { get; set; }
            public int Minute { get; set; }
            #endregion

            #region Accessors
            public Time(int hour, int minute)
            {
                Hour = hour;
                Minute = minute;
            }
            public Time(string time)
            {
                // Accepts H:MM with one hour digit, or HH:MM from 00:00 to 23:59. For "07:05" the
                // split at ':' gives Hour 7 and Minute 5.
                Regex reg = new Regex(@"(^[0-9]\:[0-5][0-9]$)|(^[0-1][0-9]\:[0-5][0-9]$)|(^[2][0-3]\:[0-5][0-9]$)");
                bool match = false;
                try
                {
                    if (reg.IsMatch(time))
                    {
                        int index = time.IndexOf(':');
                        string shour = time.Substring(0, index);
                        string sminute = time.Substring(index + 1);
                        Hour = int.Parse(shour);
                        Minute = int.Parse(sminute);
                        match = true;
                    }
                }
                catch (Exception ex) { }
                // Text the pattern rejects, such as "7:05 PM", goes to DateTime.Parse with the
                // current culture, giving Hour 19 and Minute 5 where PM is understood. Text it
                // cannot read throws out of the constructor.
                if (!match)
                {
                    DateTime dto = DateTime.Parse(time);
                    Hour = dto.Hour;
                    Minute = dto.Minute;
                    match = true;
                }
                if (!match)
                    throw new Exception(string.Format("Unable to parse Time from string ('{0}')", time));
            }
            #endregion

            #region Overrides
            public override string ToString()
            {
                // Pads only the minute, so Hour 7 and Minute 5 print as "7:05", and "07:05" read
                // from a file prints the same. The service compares times by this string.
                return string.Format("{0}:{1}", Hour.ToString(), Minute.ToString().PadLeft(2, '0'));
            }
            #endregion
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Every property except BackupTimes keeps its type default, so Server, Database,
        /// BackupPath and Credentials stay null until set.
        /// </summary>
        public xSettings()
        {
            BackupTimes = new List<Time>();
        }

        /// <summary>
        /// Every property gets a non-null value before the loop because the loop reads the current
        /// value's type to choose a parse. A null there would throw and drop that setting.
        /// </summary>
        public xSettings(XElement xele)
        {
            BackupTimes = new List<Time>();
            Credentials = new UserCredentials();
            Server = "LocalHost\\TalsaLin";
            Database = "OfficeToolsPro";
            BackupPath = "";
            RetainValue = 0;
            IncludeSample = false;
            CompressBackup = false;
            Sunday = false;
            Monday = false;
            Tuesday = false;
            Wednesday = false;
            Thursday = false;
            Friday = false;
            Saturday = false;
            Credentials = new UserCredentials();
            // Each child has its own try, so a bad value keeps that property's default while the
            // other settings still load.
            foreach (XElement setting in xele.Elements())
            {
                try
                {
                    // FirstAttribute has to be the Name, which is the first attribute Save writes.
                    Type tType = this[setting.FirstAttribute.Value].GetType();
                    // Any setting with child elements is read as a list of times, whatever its
                    // name, and each child adds one Time.
                    if (setting.Elements().Count() > 0)
                    {
                        foreach (XElement nele in setting.Elements())
                        {
                            try
                            {
                                string strTime = nele.Value;
                                // Empty entries are skipped, and the inner catch drops only an
                                // entry that fails to parse.
                                if (strTime.Length > 0)
                                {
                                    BackupTimes.Add(new Time(strTime));
                                }
                            }
                            catch (Exception ex) { }
                        }
                    }
                    else
                    {
                        // For example, a RetainValue of "abc" makes int.Parse throw, and
                        // RetainValue stays 0.
                        if (tType == typeof(int))
                        {
                            this[setting.FirstAttribute.Value] = int.Parse(setting.Value);
                        }
                        if (tType == typeof(string))
                        {
                            this[setting.FirstAttribute.Value] = setting.Value;
                        }
                        if (tType == typeof(bool))
                        {
                            this[setting.FirstAttribute.Value] = ParseBool(setting.Value);
                        }
                        if (tType == typeof(UserCredentials))
                        {
                            string cred = setting.Value;
                            // An empty value keeps the empty credentials, whose User and Pass are
                            // null.
                            if (cred.Length > 0)
                            {
                                UserCredentials uCred = new UserCredentials(cred);
                                this.Credentials = uCred;
                            }
                        }
                    }
                }
                catch (Exception ex) { }
            }
            // An element holding an empty Server or Database sets it to "", so both fall back to
            // the defaults here.
            if (this.Server == "") Server = "LocalHost\\TalsaLin";
            if (this.Database == "") this.Database = "OfficeToolsPro";
        }
        #endregion

        #region Actions
        public XElement Save()
        {
            // Writes one Setting per public property. The indexer appears as a property named
            // Item, and reading it without an index throws, so the catch skips it. A property
            // holding null is skipped the same way, because reading its type throws.
            XElement xele = new XElement(XName.Get("SettingsRoot"));
            Type sType = typeof(xSettings);
            foreach (PropertyInfo info in sType.GetProperties())
            {
                try
                {
                    XElement nele = new XElement(XName.Get("Setting"));
                    // Name is set first so it is FirstAttribute when the XElement constructor
                    // reads the element back.
                    nele.SetAttributeValue(XName.Get("Name"), info.Name);
                    nele.SetAttributeValue(XName.Get("serializeAs"), this[info.Name].GetType().ToString());
                    // Times are written as Time children through Time.ToString, which the
                    // constructor's child branch reads back.
                    if (info.Name == "BackupTimes")
                    {
                        foreach (Time time in BackupTimes)
						{
							XElement nel = new XElement(XName.Get("Time"));
                            nel.Value = time.ToString();
                            nele.Add(nel);
						}
                    }
                    else nele.Value = this[info.Name].ToString();
                    xele.Add(nele);
                }
                catch (Exception ex) { }
            }
            return xele;
        }
        /// <summary>
        /// Parses a variable as a boolean: "1", "-1" and "true" are true.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public bool ParseBool(string v)
        {
            // Matches exactly "1" or "-1", or "true" in any case. Anything else, such as "0",
            // "yes" or "", is false.
            if (v == "1") return true;
            else if (v == "-1") return true;
            else if (v.ToLower() == "true") return true;
            else return false;
        }
        #endregion

        #region Disposure
        /// <summary>
        /// Clears the time list and nulls the reference properties. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!this.isDisposed && !this.disposing)
            {
                this.disposing = true;
                if (this.BackupTimes != null) this.BackupTimes.Clear();
                if (this.BackupTimes != null) this.BackupTimes = null;
                if (this.Server != null) this.Server = null;
                if (this.Database != null) this.Database = null;
                if (this.BackupPath != null) this.BackupPath = null;
                if (this.Credentials != null) this.Credentials = null;
                this.isDisposed = true;
                this.disposing = false;
            }
        }
        #endregion
    }

}
