/*
 * Holds a geodetic engineer's identity, licence and instrument details as strings and raises
 * PropertyChanged when one of them changes, so bound views can refresh. Every property setter goes
 * through SetField, which turns null into an empty string, so no property ever returns null.
 * ToDictionary writes each value under one or more uppercase keys, and FromDictionary reads them
 * back through GetValue, trying aliases in a fixed order. A round trip restores each value except
 * whitespace-only ones, which come back as empty strings because GetValue skips blank entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalriNor.App.Models.Survey
{
    /// <summary>
    /// Stores the currently selected geodetic engineer's identifying and instrument details.
    /// </summary>
    public sealed class GeodeticEngineerProfile : INotifyPropertyChanged
    {
        /// <summary>
        /// Every backing field starts as an empty string, and SetField keeps it non-null after
        /// that.
        /// </summary>
        private string name = string.Empty;
        private string gefirm = string.Empty;
        private string prcNo = string.Empty;
        private string datePrc = string.Empty;
        private string ptrNo = string.Empty;
        private string datePtr = string.Empty;
        private string resCertNo = string.Empty;
        private string dateRes = string.Empty;
        private string issuedat = string.Empty;
        private string tin = string.Empty;
        private string insType = string.Empty;
        private string maker = string.Empty;
        private string model = string.Empty;
        private string serialNo = string.Empty;
        private string lMBcert = string.Empty;
        private string lMBdate = string.Empty;
        private string geAddress = string.Empty;
        private string geProvince = string.Empty;
        private string geEmail = string.Empty;
        private string geContactNo = string.Empty;

        /// <summary>
        /// Raised only when SetField actually changes a value, and carries the calling property's
        /// name.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        public string Name
        {
            get => name;
            set => SetField(ref name, value);
        }

        public string Gefirm
        {
            get => gefirm;
            set => SetField(ref gefirm, value);
        }

        public string PrcNo
        {
            get => prcNo;
            set => SetField(ref prcNo, value);
        }

        public string DatePrc
        {
            get => datePrc;
            set => SetField(ref datePrc, value);
        }

        public string PtrNo
        {
            get => ptrNo;
            set => SetField(ref ptrNo, value);
        }

        public string DatePtr
        {
            get => datePtr;
            set => SetField(ref datePtr, value);
        }

        public string ResCertNo
        {
            get => resCertNo;
            set => SetField(ref resCertNo, value);
        }

        public string DateRes
        {
            get => dateRes;
            set => SetField(ref dateRes, value);
        }

        public string Issuedat
        {
            get => issuedat;
            set => SetField(ref issuedat, value);
        }

        public string Tin
        {
            get => tin;
            set => SetField(ref tin, value);
        }

        public string InsType
        {
            get => insType;
            set => SetField(ref insType, value);
        }

        public string Maker
        {
            get => maker;
            set => SetField(ref maker, value);
        }

        public string Model
        {
            get => model;
            set => SetField(ref model, value);
        }

        public string SerialNo
        {
            get => serialNo;
            set => SetField(ref serialNo, value);
        }

        public string LMBcert
        {
            get => lMBcert;
            set => SetField(ref lMBcert, value);
        }

        public string LMBdate
        {
            get => lMBdate;
            set => SetField(ref lMBdate, value);
        }

        public string GeAddress
        {
            get => geAddress;
            set => SetField(ref geAddress, value);
        }

        public string GeProvince
        {
            get => geProvince;
            set => SetField(ref geProvince, value);
        }

        public string GeEmail
        {
            get => geEmail;
            set => SetField(ref geEmail, value);
        }

        public string GeContactNo
        {
            get => geContactNo;
            set => SetField(ref geContactNo, value);
        }

        /// <summary>
        /// Creates an independent copy of the profile.
        /// </summary>
        public GeodeticEngineerProfile Clone()
        {
            // Each initializer assignment runs through SetField on the new instance, which has no
            // subscribers yet, so no events fire. Strings are immutable, so sharing them keeps the
            // copy independent. Handlers attached to the original are not carried over to the
            // copy.
            return new GeodeticEngineerProfile
            {
                Name = Name,
                Gefirm = Gefirm,
                PrcNo = PrcNo,
                DatePrc = DatePrc,
                PtrNo = PtrNo,
                DatePtr = DatePtr,
                ResCertNo = ResCertNo,
                DateRes = DateRes,
                Issuedat = Issuedat,
                Tin = Tin,
                InsType = InsType,
                Maker = Maker,
                Model = Model,
                SerialNo = SerialNo,
                LMBcert = LMBcert,
                LMBdate = LMBdate,
                GeAddress = GeAddress,
                GeProvince = GeProvince,
                GeEmail = GeEmail,
                GeContactNo = GeContactNo,
            };
        }

        public Dictionary<string, string> ToDictionary()
        {
            // Name is written under three keys, and Gefirm and PrcNo under two each, so a consumer
            // that looks up any of these tokens finds the same value. OrdinalIgnoreCase lets a
            // lookup such as "ge_name" match "GE_NAME".
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ENGINEER"] = Name,
                ["ENGINEER_NAME"] = Name,
                ["GE_NAME"] = Name,
                ["GEFIRM"] = Gefirm,
                ["GE_FIRM"] = Gefirm,
                ["PRCNO"] = PrcNo,
                ["PRC_NO"] = PrcNo,
                ["DATEPRC"] = DatePrc,
                ["PTRNO"] = PtrNo,
                ["DATEPTR"] = DatePtr,
                ["RESCERTNO"] = ResCertNo,
                ["DATERES"] = DateRes,
                ["ISSUEDAT"] = Issuedat,
                ["TIN"] = Tin,
                ["INSTYPE"] = InsType,
                ["MAKER"] = Maker,
                ["MODEL"] = Model,
                ["SERIALNO"] = SerialNo,
                ["LMBCERT"] = LMBcert,
                ["LMBDATE"] = LMBdate,
                ["GEADDRESS"] = GeAddress,
                ["GEPROVINCE"] = GeProvince,
                ["GEEMAIL"] = GeEmail,
                ["GECONTACTNO"] = GeContactNo,
            };
        }

        /// <summary>
        /// Where a property has aliases, they are tried in the listed order. For Name,
        /// ENGINEER_NAME wins over GE_NAME, which wins over ENGINEER. Whether lookups ignore case
        /// depends on the comparer of the dictionary passed in. A dictionary from ToDictionary
        /// ignores case. A property whose keys are absent or blank ends up as an empty string.
        /// </summary>
        public static GeodeticEngineerProfile FromDictionary(IReadOnlyDictionary<string, string> values)
        {
            return new GeodeticEngineerProfile
            {
                Name = GetValue(values, "ENGINEER_NAME", "GE_NAME", "ENGINEER"),
                Gefirm = GetValue(values, "GE_FIRM", "GEFIRM"),
                PrcNo = GetValue(values, "PRCNO", "PRC_NO"),
                DatePrc = GetValue(values, "DATEPRC"),
                PtrNo = GetValue(values, "PTRNO"),
                DatePtr = GetValue(values, "DATEPTR"),
                ResCertNo = GetValue(values, "RESCERTNO"),
                DateRes = GetValue(values, "DATERES"),
                Issuedat = GetValue(values, "ISSUEDAT"),
                Tin = GetValue(values, "TIN"),
                InsType = GetValue(values, "INSTYPE"),
                Maker = GetValue(values, "MAKER"),
                Model = GetValue(values, "MODEL"),
                SerialNo = GetValue(values, "SERIALNO"),
                LMBcert = GetValue(values, "LMBCERT"),
                LMBdate = GetValue(values, "LMBDATE"),
                GeAddress = GetValue(values, "GEADDRESS"),
                GeProvince = GetValue(values, "GEPROVINCE"),
                GeEmail = GetValue(values, "GEEMAIL"),
                GeContactNo = GetValue(values, "GECONTACTNO"),
            };
        }

        /// <summary>
        /// Returns the first listed key whose value is present and not null, empty or whitespace,
        /// unchanged and untrimmed. A blank value under an earlier alias falls through to the next
        /// one. For example, with ENGINEER_NAME = " " and GE_NAME = "A", the result is "A". If no
        /// key qualifies, the result is an empty string.
        /// </summary>
        private static string GetValue(IReadOnlyDictionary<string, string> values, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Normalizes null to an empty string before comparing, so the fields keep their non-null
        /// rule.
        /// </summary>
        private void SetField(ref string field, string? value, [CallerMemberName] string? propertyName = null)
        {
            string normalizedValue = value ?? string.Empty;
            // The ordinal string comparison skips the assignment and the event when the value is
            // unchanged. This keeps two-way bindings from looping or refreshing for nothing.
            if (field == normalizedValue)
            {
                return;
            }

            field = normalizedValue;
            // The null-conditional call means setting a property with no subscribers just stores
            // the value. The propertyName comes from CallerMemberName, so each property setter
            // reports its own name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
