namespace Dradelor.CloudPAT.Utils
{
    /// <summary>
    /// Values of Patient.DMEDeviceManufacturer.
    /// </summary>
    public enum Manufacturer
    {
        Philips = 1,
        BrasaVik = 2
    }
}
