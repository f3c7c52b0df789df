/*
 * Builds command lines for the device interface executable and runs each one through a new
 * DeviceProcessHelper. Each public method creates a CommandInfo on exePath, adds one action
 * parameter and then only the inputs it has values for, assigns it to the shared processHelper and
 * calls RunCommand. Optional inputs are left out rather than sent empty: a drive letter of '\0' or
 * space, empty names, a birth date not after 1 January 1851, and a unique patient id that is not
 * positive. The methods that write patient data make a second run to read the serial number back,
 * so afterwards processHelper holds the helper of that later run.
 */
using System;
using System.Globalization;
using Dradelor.CloudPAT.Utils.Utils;
using Dradelor.CloudPAT.Utils.Wp.Files;
using Dradelor.CloudPAT.Utils.Wp.ProcessHelpers;

namespace Dradelor.CloudPAT.Utils.Wp
{
    public class DeviceApi : WpApi
    {
		/// <summary>
		/// The executable comes from Constants.Commands.DeviceInterface.PathExe; with isServer
		/// true, WpApi keeps only its file name and puts the configured analyzerPath in front of
		/// it.
		/// </summary>
		public	DeviceApi(bool isServer = false) : base(Constants.Commands.DeviceInterface.PathExe, isServer)
		{			
		}

		public void GetDeviceInfo(string source, char letter = '\0')
		{
			processHelper = new DeviceProcessHelper();

			var dI = new CommandInfo(exePath);
			dI.AddParameter(Constants.Commands.DeviceInterface.Actions.GetDeviceInfo);
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.Source, source);			
			// A letter of '\0' (the default) or a space means no drive is named, and the
			// drive-letter input is left out; any other char is sent as a one-character string, so
			// 'E' becomes "E".
			if (letter != ' ' && letter != '\0') dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.DeviceDriveLetter, letter.ToString());
			processHelper.CommandInfo = dI;
			processHelper.RunCommand();
		}

		public string GetDeviceSerialNumber(char letter = '\0')
		{
			processHelper = new DeviceProcessHelper();

			var dI = new CommandInfo(exePath);
			dI.AddParameter(Constants.Commands.DeviceInterface.Actions.GetDeviceSerialNumber);
			if (letter != ' ' && letter != '\0') dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.DeviceDriveLetter, letter.ToString());
			processHelper.CommandInfo = dI;			
			var exit = processHelper.RunCommand();
			// The serial number comes back encoded in a negative exit code: an exit of -40321
			// yields "40321". Any exit of zero or above yields null, and
			// DeviceProcessHelper.checkResult likewise treats every code below 1 as success.
			return exit < 0 ? (-exit).ToString() : null;
		}	

		public string SetPatientInfoToDevice(string patientInfoXmlPath, int numberOfNights, bool synchronizeWithPcClock = false, char letter = '\0')
		{
			processHelper = new DeviceProcessHelper();

		    // Validation runs after processHelper has already been replaced, so a rejected call
		    // still leaves a new, unused helper in the field.
		    if (string.IsNullOrEmpty(patientInfoXmlPath) || numberOfNights <= 0)
		    {
                throw new Exception("Invalid input parameters");
		    }

			var dI = new CommandInfo(exePath);
			dI.AddParameter(Constants.Commands.DeviceInterface.Actions.SetPatientInfoToDevice);
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.Source, patientInfoXmlPath);
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.NumberOfNights, numberOfNights.ToString());
			// The clock input is added with no value; its presence alone carries the option.
			if (synchronizeWithPcClock) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.SynchronizeWithPcClock);
			if (letter != ' ' && letter != '\0') dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.DeviceDriveLetter, letter.ToString());
			processHelper.CommandInfo = dI;
			processHelper.RunCommand();

            // The serial is read from the same drive letter, so with several drives it is the
            // serial of the device just written.
            return GetDeviceSerialNumber(letter);
		}

		public string SetPatientInfoToDevice(PatientDat patientDat, bool synchronizeWithPcClock = false, char letter = '\0')
		{			
			DateTime birthDate;
			// BirthDate is parsed day first, as PatientDat builds it. The result of TryParseExact
			// is ignored; on a parse failure birthDate stays DateTime.MinValue and the birth date
			// argument is then skipped by the 1851 cutoff below.
			DateTime.TryParseExact(patientDat.BirthDate, "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out birthDate);

			// OrderNum becomes the unique patient id and is sent only when it is positive after
			// the int cast. NumberOfNights is also cast to int, and the called overload throws if
			// the result is not positive.
			return SetPatientInfoToDevice((int)patientDat.OrderNum, patientDat.ID, patientDat.FirstName, patientDat.LastName, birthDate, (int)patientDat.NumberOfNights, synchronizeWithPcClock, letter);
		}

		public string SetPatientInfoToDevice(int uniquePatientId, string patientId, string firstName, string lastName, DateTime birthDate, int numberOfNights, bool synchronizeWithPcClock = false, char letter = '\0')
		{
			processHelper = new DeviceProcessHelper();

		    if (string.IsNullOrEmpty(patientId) || numberOfNights <= 0)
		    {
                throw new Exception("Invalid input parameters");
		    }

			var dI = new CommandInfo(exePath);
			dI.AddParameter(Constants.Commands.DeviceInterface.Actions.SetPatientInfoToDevice);
			// Unlike the XML-path overload, the patient fields are passed one by one here instead
			// of as a Source file.
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.PatientId, patientId);
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.NumberOfNights, numberOfNights.ToString());

			if (!string.IsNullOrEmpty(firstName)) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.FirstName, firstName);
			if (!string.IsNullOrEmpty(lastName)) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.LastName, lastName);
			// Dates come in day first through PatientDat and go out month first: "5/3/1960" parses
			// to 5 March 1960 and is sent as "03/05/1960". A date of exactly 1 January 1851 or
			// earlier, including DateTime.MinValue, is not sent.
			if (birthDate > new DateTime(1851, 1, 1)) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.BirthDate, birthDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
			if (uniquePatientId > 0) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.UniquePatientId, uniquePatientId.ToString());
			if (synchronizeWithPcClock) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.SynchronizeWithPcClock);
			if (letter != ' ' && letter != '\0') dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.DeviceDriveLetter, letter.ToString());

			processHelper.CommandInfo = dI;
		    processHelper.RunCommand();

            // Reads the serial back with the same drive letter; this replaces processHelper a
            // second time.
            return GetDeviceSerialNumber(letter);
		}

		public void GetStudyFromDevice(string outputPath, char letter = '\0', bool unlockDevice = false)
		{
			processHelper = new DeviceProcessHelper();

			var dI = new CommandInfo(exePath);
			// unlockDevice picks the combined action constant instead of the plain one; in both
			// cases outputPath is sent as the Source input.
			dI.AddParameter(unlockDevice ? Constants.Commands.DeviceInterface.Actions.GetStudyFromDeviceAndUnlockDevice : Constants.Commands.DeviceInterface.Actions.GetStudyFromDevice);
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.Source, outputPath);
			if (letter != ' ' && letter != '\0') dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.DeviceDriveLetter, letter.ToString());
			processHelper.CommandInfo = dI;
			processHelper.RunCommand();
		}

		/// <summary>
		/// Unlike the methods that write to the device, this one takes no drive letter, night count
		/// or clock flag, and names only the Source location.
		/// </summary>
		public void ChangePatientInfo(string source, int uniquePatientId, string patientId, string firstName, string lastName, DateTime birthDate)
		{
			processHelper = new DeviceProcessHelper();

		    if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(patientId))
		    {
                throw new Exception("Invalid input parameters");
		    }

			var dI = new CommandInfo(exePath);
			dI.AddParameter(Constants.Commands.DeviceInterface.Actions.ChangePatientInfo);			
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.Source, source);
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.PatientId, patientId);

			if (!string.IsNullOrEmpty(firstName)) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.FirstName, firstName);
			if (!string.IsNullOrEmpty(lastName)) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.LastName, lastName);
			if (birthDate > new DateTime(1851, 1, 1)) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.BirthDate, birthDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
			if (uniquePatientId > 0) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.UniquePatientId, uniquePatientId.ToString());

			processHelper.CommandInfo = dI;
			processHelper.RunCommand();
		}

		public void GetPatientInfo(string source)
		{
			processHelper = new DeviceProcessHelper();

			var dI = new CommandInfo(exePath);
			dI.AddParameter(Constants.Commands.DeviceInterface.Actions.GetPatientInfo);			
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.Source, source);
			processHelper.CommandInfo = dI;
			processHelper.RunCommand();
		}

		public void UnlockDevice(string serialNumber, char letter = '\0', string requiredDeviceType = null)
		{
			processHelper = new DeviceProcessHelper();

			var dI = new CommandInfo(exePath);
			dI.AddParameter(Constants.Commands.DeviceInterface.Actions.UnlockDevice);			
			// serialNumber is sent as given, with no empty check, while requiredDeviceType is
			// added only when it is not empty.
			dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.SerialNumber, serialNumber);			
			if (letter != ' ' && letter != '\0') dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.DeviceDriveLetter, letter.ToString());
			if (!string.IsNullOrEmpty(requiredDeviceType)) dI.AddParameter(Constants.Commands.DeviceInterface.Inputs.RequiredDeviceType, requiredDeviceType);
			processHelper.CommandInfo = dI;
			processHelper.RunCommand();
		}			
	}
}
