using System;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.PhilipsRespironics
{
    public static class PhilipsRespironicsUtils
    {
        /// <summary>
        /// Looks the patient up by name and birth date and/or device serial number. On success
        /// devicePatientId is the patient's GUID and deviceSerialNumber the serial of the device
        /// registered to them, when the service names one; on failure devicePatientId is the
        /// message to show.
        /// </summary>
        public static bool GetAndCheckPatient(string connectionString, string patientKey, string dateOfBirth, string firstName, string lastName,
            ref string deviceSerialNumber, out string devicePatientId)
        {
            DateTime birthDate;
            var locator = PhilipsRespironicsAPI.GetGeneralPatientLocator(new PhilipsPatientInfo
            {
                LastName = lastName,
                FirstName = firstName,
                DateOfBirth = DateTime.TryParse(dateOfBirth, out birthDate) ? birthDate.ToString("yyyy-MM-dd") : null,
                DeviceSerialNumber = deviceSerialNumber
            });

            if (locator == null)
            {
                devicePatientId = MetastoreStrings.GetMetastoreString("ERR_CPAP_ENTER_NAME_DOB_SN");
                return false;
            }
            if (!string.IsNullOrEmpty(locator.ErrorMessage) || string.IsNullOrEmpty(locator.PatientGuid))
            {
                devicePatientId = string.IsNullOrEmpty(locator.ErrorMessage) ? "No patient has been found. Please verify the information." : locator.ErrorMessage;
                return false;
            }

            var registration = PhilipsRespironicsAPI.GetRegisterDevice(locator);
            if (registration != null && !string.IsNullOrEmpty(registration.DeviceSerialNumber))
            {
                deviceSerialNumber = registration.DeviceSerialNumber;
            }
            devicePatientId = locator.PatientGuid;
            return true;
        }
    }
}
