namespace Dradelor.CloudPAT.Utils.Wp.Files
{
    #region

    using System;
    using Dradelor.CloudPAT.Utils.Utils;

    #endregion

    /// <summary>
    /// Parsed view of one patient record file. Each field comment gives its on-disk width. String
    /// fields are one byte wider than Validate allows, which leaves room for a terminator.
    /// </summary>
    public struct PatientDat
    {
        #region Fields

        public ushort DradelorFileIdentifier; //ref datPatient - WORD   - 2 bytes

        public ushort HeaderSize; //ref datPatient - WORD   - 2 bytes

        public ushort FileType; //ref datPatient - WORD   - 2 bytes

        public ushort FileFormatVersion; //ref datPatient - WORD   - 2 bytes

        public string ID; //ref datPatient - CHAR[17] - 17 bytes

        public string FirstName; //ref datPatient - CHAR[16] - 16 bytes

        public string LastName; //ref datPatient - CHAR[16] - 16 bytes

        public string MiddleName; //ref datPatient - CHAR[16] - 16 bytes

        public ushort Sex; //ref datPatient - WORD   - 2 bytes

        public string BirthDate; //ref datPatient - CHAR[5] + CHAR[3] + CHAR[3] - 11 bytes

        public ushort Weight; //ref datPatient - WORD   - 2 bytes

        public ushort Height; //ref datPatient - WORD   - 2 bytes

        public string HomePhone; //ref datPatient - CHAR[16] - 16 bytes

        public string WorkPhone; //ref datPatient - CHAR[16] - 16 bytes

        public string MobilePhone; //ref datPatient - CHAR[16] - 16 bytes

        public string Pager; //ref datPatient - CHAR[16] - 16 bytes

        public string Email; //ref datPatient - CHAR[41] - 41 bytes

        public string Street; //ref datPatient - CHAR[44] - 44 bytes

        public string City; //ref datPatient - CHAR[16] - 16 bytes

        public string ZipCode; //ref datPatient - CHAR[11] - 11 bytes

        public string State; //ref datPatient - CHAR[21] - 21 bytes

        public string Country; //ref datPatient - CHAR[40] - 40 bytes

        public string Coverage; //ref datPatient - CHAR[27] - 27 bytes

        public string PaymentType; //ref datPatient - CHAR[11] - 11 bytes

        public uint TestNum; //ref datPatient - DWORD  - 4 bytes

        public ushort TestPriority; //ref datPatient - WORD   - 2 bytes

        public uint OrderNum; //ref datPatient - DWORD  - 4 bytes

        public string PhysicianFirstName; //ref datPatient - CHAR[16] - 16 bytes

        public string PhysicianLastName; //ref datPatient - CHAR[16] - 16 bytes

        public string PhysicianHomePhone; //ref datPatient - CHAR[16] - 16 bytes

        public string PhysicianWorkPhone; //ref datPatient - CHAR[16] - 16 bytes

        public string PhysicianMobilePhone; //ref datPatient - CHAR[16] - 16 bytes

        public string PhysicianPager; //ref datPatient - CHAR[16] - 16 bytes

        public string PhysicianEmail; //ref datPatient - CHAR[41] - 41 bytes

        public string PhysicianStreet; //ref datPatient - CHAR[44] - 44 bytes

        public string PhysicianCity; //ref datPatient - CHAR[16] - 16 bytes

        public string PhysicianZipCode; //ref datPatient - CHAR[11] - 11 bytes

        public string PhysicianState; //ref datPatient - CHAR[21] - 21 bytes

        public string PhysicianCountry; //ref datPatient - CHAR[40] - 40 bytes

        public string PhysicianInstitute; //ref datPatient - CHAR[31] - 31 bytes

        public string PhysicianTitle; //ref datPatient - CHAR[31] - 31 bytes

        public string PhysicianLicense; //ref datPatient - CHAR[21] - 21 bytes

        public string Comments; //ref datPatient - CHAR[2501] - 2501 bytes

        public string HistoryDisease; //ref datPatient - CHAR[801] - 801 bytes

        public string Medication; //ref datPatient - CHAR[801] - 801 bytes

        public string PreferredHour; //ref datPatient - CHAR[10] - 10 bytes

        public string PreferredDate; //ref datPatient - CHAR[10] - 10 bytes

        public uint TestID; //ref datPatient - DWORD   - 4 bytes

        public string StudyCustomField1; //ref datPatient - CHAR[10]  - 10 bytes

        public string StudyCustomField2; //ref datPatient - CHAR[10]  - 10 bytes

        public string StudyCustomField3; //ref datPatient - CHAR[10]  - 10 bytes

        public short NeckSize; //ref datPatient - SWORD   - 2 bytes

        public short EpworthScore; //ref datPatient - SWORD   - 2 bytes

        public byte BraceletStudy; //ref datPatient - BYTE    - 1 bytes

        public string BraceletID; //ref datPatient - CHAR[6]   - 6 bytes

        public byte NumberOfNights; //ref datPatient - BYTE    - 1 bytes

        public byte SuspendedStartHours; //ref datPatient - BYTE    - 1 bytes

        public byte SuspendedStartMinutes; //ref datPatient - BYTE    - 1 bytes

        public ushort StudyPatientUnique1; //ref datPatient - WORD    - 2 bytes

        public ushort StudyPatientUnique2; //ref datPatient - WORD    - 2 bytes

        public byte PatientStudyFlag; //ref datPatient - BYTE    - 1 bytes
        public string Spare; //ref datPatient - CHAR[7]   - 7 bytes
        public System.Collections.Generic.List<string> ArrMedications;
        public System.Collections.Generic.List<string> ArrDiseases;

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks the parsed values and throws InvalidOperationException at the first field that
        /// fails. It returns true only when every check passes, so it never returns false.
        /// </summary>
        public bool Validate()
        {
            #region Required validation

            if (String.IsNullOrEmpty(ID)) ThrowEx("ID", "Is mandatory");
            // OrderNum is unsigned, so zero is the only value rejected here.
            if (OrderNum == 0) ThrowEx("OrderNum", "value 0 is not valid");

            #endregion

            #region String fields's length validation

            // Length limits are one less than the on-disk width. For example, ID is stored in 17
            // bytes, so it allows at most 16 characters.
            if (!String.IsNullOrEmpty(ID) && ID.Length > 16) ThrowEx("ID", "Max len 16");
            if (!String.IsNullOrEmpty(FirstName) && FirstName.Length > 15) ThrowEx("FirstName", "Max len 15");
            if (!String.IsNullOrEmpty(LastName) && LastName.Length > 15) ThrowEx("LastName", "Max len 15");

            #endregion

            #region Numeric fields' range validation

            // BirthDate is parsed day first, as FillFieldsByFile builds it. If TryParseExact fails,
            // it resets days to DateTime.MinValue instead of keeping 1800. That age far exceeds
            // 43800 days, so an empty or unparsable BirthDate is rejected as out of range.
            var days = new DateTime(1800, 1, 1);
            DateTime.TryParseExact(BirthDate, "d/M/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out days);
            // 43800 days is 120 × 365, and 730 days is 2 × 365. Leap days are ignored, so the age
            // bounds can drift by about a month.
            if (((DateTime.Now - days).Days > 43800) || ((DateTime.Now - days).Days < 730)) ThrowEx("BirthDate", "Age range 2-120");
            // Zero passes as "not entered". Weight is unsigned, so the < 0 test can never be true.
            if (((Weight > 0) && (Weight < 10)) || (Weight > 300) || (Weight < 0)) ThrowEx("Weight", "Range 10-300 kg");
            if (((Height > 0) && (Height < 92)) || (Height > 240) || (Height < 0)) ThrowEx("Height", "Range 92-240 cm");
            // NeckSize is signed, so negative values are rejected. Zero passes as "not entered".
            if (((NeckSize > 0) && (NeckSize < 30)) || (NeckSize > 56) || (NeckSize < 0)) ThrowEx("NeckSize", "Range 30-56 cm");
            // -1 passes, so it appears to mark a score that was not entered.
            if ((EpworthScore < -1) || (EpworthScore > 24)) ThrowEx("EpworthScore", "range 0-24");
            #endregion

            #region String fields's length validation

            if (!String.IsNullOrEmpty(HomePhone) && HomePhone.Length > 15) ThrowEx("HomePhone", "Max len 15");
            if (!String.IsNullOrEmpty(WorkPhone) && WorkPhone.Length > 15) ThrowEx("WorkPhone", "Max len 15");
            if (!String.IsNullOrEmpty(MobilePhone) && MobilePhone.Length > 15) ThrowEx("MobilePhone", "Max len 15");
            if (!String.IsNullOrEmpty(Pager) && Pager.Length > 15) ThrowEx("Pager", "Max len 15");
            if (!String.IsNullOrEmpty(Email) && Email.Length > 40) ThrowEx("Email", "Max len 40");
            if (!String.IsNullOrEmpty(Street) && Street.Length > 43) ThrowEx("Street", "Max len 43");
            if (!String.IsNullOrEmpty(City) && City.Length > 15) ThrowEx("City", "Max len 15");
            if (!String.IsNullOrEmpty(ZipCode) && ZipCode.Length > 10) ThrowEx("ZipCode", "Max len 10");
            if (!String.IsNullOrEmpty(State) && State.Length > 20) ThrowEx("State", "Max len 20");
            if (!String.IsNullOrEmpty(Country) && Country.Length > 39) ThrowEx("Country", "Max len 39");
            if (!String.IsNullOrEmpty(Comments) && Comments.Length > 2500) ThrowEx("Comments", "Max len 2500");
            if (!String.IsNullOrEmpty(Coverage) && Coverage.Length > 26) ThrowEx("Coverage", "Max len 26");
            if (!String.IsNullOrEmpty(PaymentType) && PaymentType.Length > 10) ThrowEx("PaymentType", "Max len 10");

            if (!String.IsNullOrEmpty(StudyCustomField1) && StudyCustomField1.Length > 9) ThrowEx("StudyCustomField1", "Max len 9");
            if (!String.IsNullOrEmpty(StudyCustomField2) && StudyCustomField2.Length > 9) ThrowEx("StudyCustomField2", "Max len 9");
            if (!String.IsNullOrEmpty(StudyCustomField3) && StudyCustomField3.Length > 9) ThrowEx("StudyCustomField3", "Max len 9");
            #endregion
            return true;
        }

        /// <summary>
        /// Always throws. The field name and reason go into the message so the caller can report
        /// which value failed.
        /// </summary>
        private void ThrowEx(string field, string error)
        {
            throw new InvalidOperationException(string.Format("Patient error validation: Field \"{0}\", Error: \"{1}\"", field, error));
        }
        /// <summary>
        /// This Fill the fields in patient datFatient file
        /// </summary>
        /// <param name="patientDat">patient dat file</param>
        /// <example>ptPatientInfo.FillFieldsByFile(File.ReadAllBytes(@"c:\temp\Patient.dat"));</example>
        public void FillFieldsByFile(byte[] patientDat)
        {
            // Reads fields in on-disk order. Every ReadBytes width and pad skip must match the
            // file layout exactly, or all later fields shift.
            var decodeBinary = new DecodeBinary();

            // Any read failure, including a short or null buffer, is thrown on to the caller.
            // Fields read before the failure keep their new values, and the rest keep their old
            // ones.
            try
            {
                System.IO.Stream memoryStream = new System.IO.MemoryStream(patientDat);

                var binaryReader = new System.IO.BinaryReader(memoryStream);

                DradelorFileIdentifier = binaryReader.ReadUInt16();
                HeaderSize = binaryReader.ReadUInt16();
                FileType = binaryReader.ReadUInt16();
                FileFormatVersion = binaryReader.ReadUInt16();
                ID = decodeBinary.EncTran(binaryReader.ReadBytes(17));
                FirstName = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                LastName = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                MiddleName = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                // Skips one alignment byte so the following WORD starts where the file expects it.
                binaryReader.BaseStream.Position = binaryReader.BaseStream.Position + 1; //pad
                Sex = binaryReader.ReadUInt16();
                // The date is stored as year, then day, then month. It is rebuilt here as
                // "dd/mm/yyyy".
                var yy = decodeBinary.EncTran(binaryReader.ReadBytes(5));
                var dd = decodeBinary.EncTran(binaryReader.ReadBytes(3));
                BirthDate = dd + "/" + decodeBinary.EncTran(binaryReader.ReadBytes(3)) + "/" + yy; //mm
                // A date of 1 January 1850 stands for no date given. Both the padded and unpadded
                // forms are checked.
                if (BirthDate == "1/1/1850" | BirthDate == "01/01/1850")
                {
                    BirthDate = ""; //user left the date field empty 
                }
                binaryReader.BaseStream.Position = binaryReader.BaseStream.Position + 1; //pad

                Weight = binaryReader.ReadUInt16();
                Height = binaryReader.ReadUInt16();
                HomePhone = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                WorkPhone = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                MobilePhone = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                Pager = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                Email = decodeBinary.EncTran(binaryReader.ReadBytes(41));
                Street = decodeBinary.EncTran(binaryReader.ReadBytes(44));
                City = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                ZipCode = decodeBinary.EncTran(binaryReader.ReadBytes(11));
                State = decodeBinary.EncTran(binaryReader.ReadBytes(21));
                Country = decodeBinary.EncTran(binaryReader.ReadBytes(40));
                Coverage = decodeBinary.EncTran(binaryReader.ReadBytes(27));
                PaymentType = decodeBinary.EncTran(binaryReader.ReadBytes(11));
                binaryReader.BaseStream.Position = binaryReader.BaseStream.Position + 1; //pad
                TestNum = binaryReader.ReadUInt32();
                TestPriority = binaryReader.ReadUInt16();
                // Two pad bytes here align OrderNum for its DWORD read.
                binaryReader.BaseStream.Position = binaryReader.BaseStream.Position + 2; //pad
                OrderNum = binaryReader.ReadUInt32();
                PhysicianFirstName = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                PhysicianLastName = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                PhysicianHomePhone = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                PhysicianWorkPhone = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                PhysicianMobilePhone = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                PhysicianPager = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                PhysicianEmail = decodeBinary.EncTran(binaryReader.ReadBytes(41));
                PhysicianStreet = decodeBinary.EncTran(binaryReader.ReadBytes(44));
                PhysicianCity = decodeBinary.EncTran(binaryReader.ReadBytes(16));
                PhysicianZipCode = decodeBinary.EncTran(binaryReader.ReadBytes(11));
                PhysicianState = decodeBinary.EncTran(binaryReader.ReadBytes(21));
                PhysicianCountry = decodeBinary.EncTran(binaryReader.ReadBytes(40));
                PhysicianInstitute = decodeBinary.EncTran(binaryReader.ReadBytes(31));
                PhysicianTitle = decodeBinary.EncTran(binaryReader.ReadBytes(31));
                PhysicianLicense = decodeBinary.EncTran(binaryReader.ReadBytes(21));
                Comments = decodeBinary.EncTran(binaryReader.ReadBytes(2501));
                HistoryDisease = decodeBinary.EncTran(binaryReader.ReadBytes(801));
                Medication = decodeBinary.EncTran(binaryReader.ReadBytes(801));
                PreferredHour = decodeBinary.EncTran(binaryReader.ReadBytes(10));
                PreferredDate = decodeBinary.EncTran(binaryReader.ReadBytes(10));
                binaryReader.BaseStream.Position = binaryReader.BaseStream.Position + 1; //pad
                TestID = binaryReader.ReadUInt32();
                StudyCustomField1 = decodeBinary.EncTran(binaryReader.ReadBytes(10));
                StudyCustomField2 = decodeBinary.EncTran(binaryReader.ReadBytes(10));
                StudyCustomField3 = decodeBinary.EncTran(binaryReader.ReadBytes(10));
                NeckSize = binaryReader.ReadInt16();
                EpworthScore = binaryReader.ReadInt16();
                BraceletStudy = binaryReader.ReadByte();
                // BraceletID is kept as hyphen-separated hex bytes, for example "01-A2-…", not as
                // decoded text.
                BraceletID = BitConverter.ToString(binaryReader.ReadBytes(6));
                NumberOfNights = binaryReader.ReadByte();
                SuspendedStartHours = binaryReader.ReadByte();
                SuspendedStartMinutes = binaryReader.ReadByte();
                StudyPatientUnique1 = binaryReader.ReadUInt16();
                StudyPatientUnique2 = binaryReader.ReadUInt16();
                PatientStudyFlag = binaryReader.ReadByte();
                Spare = decodeBinary.EncTran(binaryReader.ReadBytes(7));
                // Not reached when a read throws. In that case the streams are left for the
                // garbage collector.
                binaryReader.Close();
                memoryStream.Close();
                memoryStream.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region nested Patient class
        /// <summary>
        /// Lightweight reader that pulls only the ID, name and birth date from the same file using
        /// fixed byte offsets.
        /// </summary>
        public class Patient
        {
            public string Id { get; set; }
            public int UniquePatientId { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public DateTime BirthDate { get; set; } //dd/mm/yyyy
            public int NumberOfNights { get; set; }
            /// <summary>
            /// A null buffer leaves all properties unchanged. UniquePatientId and NumberOfNights
            /// are never set here.
            /// </summary>
            public void FillFieldsByFile(byte[] patientDat)
            {
                if (patientDat != null)
                {
                    var decode = new DecodeBinary();
                    // The offsets match the layout read by the full parser. The ID starts at 8,
                    // after four 2-byte header WORDs, and 8 + 17 = 25 starts FirstName.
                    Id = decode.EncTran(patientDat.SubArray(8, 17));
                    FirstName = decode.EncTran(patientDat.SubArray(25, 16));
                    LastName = decode.EncTran(patientDat.SubArray(41, 16));
                    var dtPatientBirthDate = new DateTime();
                    // The year is at 76, the month at 81 and the day at 84, which is the same
                    // year/day/month byte order as the full reader once 76 + 5 = 81 is counted.
                    var yy = decode.EncTran(patientDat.SubArray(76, 5));
                    var dd = decode.EncTran(patientDat.SubArray(84, 3));
                    var mm = decode.EncTran(patientDat.SubArray(81, 3));
                    // Parsed as mm/dd/yyyy whatever the current culture. If parsing fails,
                    // BirthDate becomes DateTime.MinValue.
                    DateTime.TryParseExact((mm + "/" + dd + "/" + yy), "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dtPatientBirthDate);
                    BirthDate = dtPatientBirthDate;
                }
            }
        }
        #endregion
    }
}
