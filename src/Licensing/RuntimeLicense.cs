using torneTec.SessionManagerGUI.Logging;
using System;
using System.Globalization;
using System.Text.RegularExpressions;


namespace torneTec.SessionManagerGUI.Licensing
{
    /// <summary>
    /// The torneTec ImplementationDesk runtime license class.
    /// </summary>
    public class RuntimeLicense
    {
        /// <summary>
        /// Gets or sets a value indicating whether [valid].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [valid]; otherwise, <c>false</c>.
        /// </value>
        public bool Valid { get; set; }

        /// <summary>
        /// Gets or sets the license file line.
        /// </summary>
        /// <value>
        /// The license file line.
        /// </value>
        public string LicenseFileLine { set; get; }


        /// <summary>
        /// Same line with all whitespace removed, so lines that differ only in spacing give the
        /// same hash and count as duplicates in RemoveDuplicates. Throws if LicenseFileLine is
        /// null.
        /// </summary>
        public string LicenseFileLineNoWhiteSpace
        {
            get
            {
               return Regex.Replace(LicenseFileLine, @"\s", "");
            }
        }


        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { set; get; }


        /// <summary>
        /// Defines the kind types.
        /// </summary>
        public enum LicenseKind
        {
            /// <summary>
            /// Undefined kind.
            /// </summary>
            Undefined = 0,
            /// <summary>
            /// Full kind.
            /// </summary>
            Full = 1,
            /// <summary>
            /// Evaluation kind.
            /// </summary>
            Evaluation = 2,
        }


        /// <summary>
        /// Gets or sets the kind.
        /// </summary>
        public LicenseKind Kind { set; get; }


        /// <summary>
        /// Gets the kind as string.
        /// </summary>
        /// <value>
        /// The kind as string.
        /// </value>
        public string KindAsString
        {
            get
            {
                // Kind comes from the second part of the first token: "FULL" gives Full, "DEMO"
                // gives Evaluation, anything else gives Undefined.
                switch (Kind)
                {
                    case LicenseKind.Full:
                        return "Full";
                    case LicenseKind.Evaluation:
                        return "Evaluation";
                    case LicenseKind.Undefined:
                        {
                            TraceLogger.LogError(string.Format("Unknown license kind (undefined): '{0}'", LicenseFileLine));
                            return "Unknown license type";
                        }
                    default:
                        {
                            TraceLogger.LogError(string.Format("Unknown license kind (default): '{0}'", LicenseFileLine));
                            return "Unknown license type";
                        }
                }
            }
        }


        /// <summary>
        /// Defines the runtime license types.
        /// </summary>
        public enum LicenseType
        {
            /// <summary>
            /// Undefined runtime license type.
            /// </summary>
            Undefined = 0,

            /// <summary>
            /// Wibu key license type.
            /// </summary>
            Wibu = 1,

            /// <summary>
            /// Flex net license type.
            /// </summary>
            FlexNet = 2,

            /// <summary>
            /// Free license type.
            /// </summary>
            Free = 3,
        }


        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public LicenseType Type { set; get; }


        /// <summary>
        /// Gets the type as string.
        /// </summary>
        public string TypeAsString
        {
            get
            {
                // Type comes from the second character of the fifth token ('N', 'F' or 'W').
                // Undefined only occurs on lines that failed to parse.
                switch (Type)
                {
                    case LicenseType.FlexNet:
                        {
                            return "FlexNet";
                        }
                    case LicenseType.Free:
                        {
                            return "Free License";
                        }
                    case LicenseType.Wibu:
                        {
                            return "WIBU";
                        }
                    case LicenseType.Undefined:
                        {
                            TraceLogger.LogError(string.Format("Unknown license type (undefined): '{0}'", LicenseFileLine));
                            return "Unknown license type";
                        }
                    default:
                        {
                            TraceLogger.LogError(string.Format("Unknown license type (default): '{0}'", LicenseFileLine));
                            return "Unknown license type";
                        }
                }
            }
        }


        /// <summary>
        /// Gets a value indicating whether [is network license].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is network license]; otherwise, <c>false</c>.
        /// </value>
        public bool IsNetworkLicense
        {
            get { return Type == LicenseType.FlexNet; }
        }


        /// <summary>
        /// Gets a value indicating whether [is node locked license].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is node locked license]; otherwise, <c>false</c>.
        /// </value>
        public bool IsNodeLicense
        {
            get { return Type == LicenseType.Wibu; }
        }


        /// <summary>
        /// Gets a value indicating whether [is free license].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is free license]; otherwise, <c>false</c>.
        /// </value>
        public bool IsFreeLicense
        {
            get { return Type == LicenseType.Free; }
        }


        /// <summary>
        /// Gets or sets the expiration date.
        /// </summary>
        public string ExpirationDate { set; get; }


        /// <summary>
        /// Gets a value indicating whether this instance is permanent.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is permanent; otherwise, <c>false</c>.
        /// </value>
        public bool IsPermanent
        {
            get
            {
                // A missing or blank expiry date means the license never expires. IsExpired,
                // IsOtherIdenticalButStronger and the date parser all rely on this rule.
                return string.IsNullOrWhiteSpace(ExpirationDate);
            }
        }


        /// <summary>
        /// Gets or sets the dongle number.
        /// </summary>
        public string DongleNumber { set; get; }


        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        public string Version { set; get; }


        /// <summary>
        /// Gets the trimmed version.
        /// </summary>
        /// <value>
        /// The trimmed version.
        /// </value>
        public string TrimmedVersion
        {
            get
            {
                // Removes a leading "vs" in any case and trims the rest, so "VS 2013" gives
                // "2013". Throws if Version is null.
                if (Version.ToLower().StartsWith("vs"))
                {
                    return Version.Substring(2).Trim();
                }

                return Version;
            }
        }


        /// <summary>
        /// Gets or sets the information.
        /// </summary>
        public string Info { set; get; }


        /// <summary>
        /// Gets or sets a value indicating whether this instance is active.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        public bool IsActive { set; get; }


        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="a">A.</param>
        /// <param name="b">The b.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator !=(RuntimeLicense a, RuntimeLicense b)
        {
            // Value comparison, so a != null is true for any non-null instance. Two instances that
            // are not Valid are never equal unless they are the same reference.
            return !IsIdenticalByValue(a, b);
        }


        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="a">A.</param>
        /// <param name="b">The b.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator ==(RuntimeLicense a, RuntimeLicense b)
        {
            return IsIdenticalByValue(a, b);
        }


        /// <summary>
        /// Determines whether [is identical by value] [the specified a].
        /// </summary>
        /// <param name="a">A.</param>
        /// <param name="b">The b.</param>
        /// <returns>
        ///   <c>true</c> if [is identical by value] [the specified a]; otherwise, <c>false</c>.
        /// </returns>
        static bool IsIdenticalByValue(RuntimeLicense a, RuntimeLicense b)
        {
            // The casts to object force reference comparison. Without them, == would call this
            // operator again and recurse without end.
            if ((object) a == (object) b)
            {
                return true;
            }

            if ((object) a == null || (object) b == null)
            {
                return false;
            }

            // A license that failed to parse never equals another instance, even one holding an
            // identical line.
            if (!a.Valid || !b.Valid)
            {
                return false;
            }

            if (a.Name != b.Name)
            {
                return false;
            }

            // Kind and IsActive are not compared, so a full and an evaluation license with the
            // same fields count as equal.
            if (a.Version != b.Version)
            {
                return false;
            }

            if (a.Type != b.Type)
            {
                return false;
            }

            if (a.ExpirationDate != b.ExpirationDate)
            {
                return false;
            }

            if (a.DongleNumber != b.DongleNumber)
            {
                return false;
            }

            if (a.Version != b.Version)
            {
                return false;
            }

            if (a.Info != b.Info)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Determines whether the other license is identical by value but will remain '
        /// active ('stronger') longer than 'this'.
        /// </summary>
        /// <param name="other">The RuntimeLicense to compare.</param>
        /// <returns>
        ///   <c>true</c> if the other license is identical by value and the other 
        /// runtime license remains active longer than 'this'; otherwise, <c>false</c>.
        /// </returns>
        public bool IsOtherIdenticalButStronger(RuntimeLicense other)
        {
            // A permanent license can never be outlasted, so nothing is stronger than it.
            if (IsPermanent)
            {
                return false; 
            }

            if (other == null)
            {
                return false;
            }

            if (!other.Valid)
            {
                return false;
            }

            if (Name != other.Name)
            {
                return false;
            }

            if (Version != other.Version)
            {
                return false;
            }

            if (Type != other.Type)
            {
                return false;
            }

            // Same expiry means neither is stronger. Info is not compared, so the two lines may
            // differ in that field.
            if (ExpirationDate == other.ExpirationDate)
            {
                return false;
            }

            if (DongleNumber != other.DongleNumber)
            {
                return false;
            }

            if (Version != other.Version)
            {
                return false;
            }
 
            // A license with no expiry date always outlasts this one, which has a date.
            if (other.IsPermanent)
            {
                return true;
            }

            // An expired other, including one whose date cannot be parsed, never counts as
            // stronger.
            if(other.IsExpired)
            {
                return false;
            }

            DateTime? thisExpireDate = ExpirationDateToDateTime();
            DateTime? otherExpireDate = other.ExpirationDateToDateTime();

            // Dates are compared only when both parse. A parse failure is logged and the result is
            // false.
            if (thisExpireDate != null && otherExpireDate != null)
            {
                if (thisExpireDate < otherExpireDate)
                {
                    return true;
                }
            }
            else 
            {
                if (thisExpireDate == null)
                {
                    TraceLogger.LogError(string.Format("Stronger this: Failed parsing expiration date: '{0}', '{1}'", ExpirationDate, LicenseFileLine));
                }
                if (otherExpireDate == null)
                {
                    TraceLogger.LogError(string.Format("Stronger other: Failed parsing expiration date: '{0}', '{1}'", other.ExpirationDate, other.LicenseFileLine));
                }
            }

            // in all other cases this seem to be not stronger (but maybe 'shorter')
            return false;
        }


        /// <summary>
        /// Serves a hash code for this instance.
        /// 
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for this instance.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash uses the whitespace-free line, but Equals compares the parsed fields. This
            // keeps the hash consistent only while those fields come from that line; after
            // UpdateContent the line and fields are replaced together.
            return LicenseFileLineNoWhiteSpace.GetHashCode();
        }


        /// <summary>
        /// Determines whether the specified <see cref="object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="RuntimeLicense" /> object to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Rejects objects of other types before the cast below.
            if ((obj as RuntimeLicense) == null)
            {
                return false;
            }

            if ((object)this == obj)
            {
                return true;
            }

            // ReSharper disable once PossibleNullReferenceException
            RuntimeLicense data = obj as RuntimeLicense;

            return IsIdenticalByValue(this, data);
        }


        /// <summary>
        /// Gets the expiration date.
        /// </summary>
        /// <value>The expiration date.</value>
        public DateTime? ExpirationDateAsDateTime
        {
            get { return ExpirationDateToDateTime(); }
        }


        /// <summary>
        /// Expiration date to DateTime conversion.
        /// </summary>
        /// <returns>The converted date of type DateTime</returns>
        private DateTime? ExpirationDateToDateTime()
        {
            DateTime? expirationDateTime = null;

            if (!string.IsNullOrWhiteSpace(ExpirationDate))
            {
                DateTime d;
                // normalize expiration date string to en-US for being able to parse this string in different locals
                IFormatProvider ci = CultureInfo.GetCultureInfo("en-US").DateTimeFormat;

                // Parsing uses the fixed en-US format, so month/day order does not depend on the
                // machine's locale. For example, "03/04/2025" always means March 4.
                if (DateTime.TryParse(ExpirationDate, ci, DateTimeStyles.AllowWhiteSpaces, out d))
                {
                    expirationDateTime = d;
                }
                else
                {
                    TraceLogger.LogError(string.Format("Failed parsing expiration date: '{0}', '{1}'", ExpirationDate, LicenseFileLine));
                }
            }

            return expirationDateTime;
        }


        /// <summary>
        /// Caches the expired state after the first check, so a license that expires while the
        /// program is running still reports false. UpdateContent copies this value from the new
        /// item.
        /// </summary>
        bool? isExpired = null;


        /// <summary>
        /// Gets a value indicating whether this instance is expired.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is expired; otherwise, <c>false</c>.
        /// </value>
        public bool IsExpired
        {
            get
            {
                // A permanent license is never expired, and this check bypasses the cache.
                if (string.IsNullOrWhiteSpace(ExpirationDate))
                {
                    return false;
                }

                if (isExpired == null)
                {
                    DateTime? expirationDate = ExpirationDateToDateTime();
                    if (expirationDate != null)
                    {
                        isExpired = expirationDate < DateTime.Now;
                    }
                    else
                    {
                        TraceLogger.LogError(string.Format("Failed parsing expiration date: '{0}', '{1}'", ExpirationDate, LicenseFileLine));
                        // An expiry date that cannot be parsed is treated as expired.
                        isExpired = true;
                    }
                }

                return (bool) isExpired;
            }
        }


        /// <summary>
        /// Overwrites the fields only when the new item is valid and has the same type, dongle
        /// number and version. Otherwise it silently keeps the current content. It returns this
        /// instance in both cases.
        /// </summary>
        internal RuntimeLicense UpdateContent(RuntimeLicense newItem)
        {
            bool identity = true;

            if (identity && (Type != newItem.Type))
            {
                identity = false;
            }

            if (identity && (DongleNumber != newItem.DongleNumber))
            {
                identity = false;
            }

            if (identity && (Version != newItem.Version))
            {
                identity = false;
            }

            if (identity && !newItem.Valid)
            {
                identity = false;
            }

            if (identity)
            {
                // DongleNumber and IsActive are not copied. DongleNumber is already equal here,
                // and the current active state is kept.
                LicenseFileLine = newItem.LicenseFileLine;
                Name = newItem.Name;
                Kind = newItem.Kind;
                Type = newItem.Type;
                ExpirationDate = newItem.ExpirationDate;
                Version = newItem.Version;
                Info = newItem.Info;
                // Reading IsExpired on newItem fills in its cache, so this instance takes over
                // newItem's result instead of parsing the date again.
                isExpired = newItem.IsExpired;
            }

            return this;
        }
    }
}
