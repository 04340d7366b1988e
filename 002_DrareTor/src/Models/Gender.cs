namespace DrareTor.Models
{
    /// <summary>
    /// Patient gender as stored in PatientInformation.Gender: 1 is male, 2 is female.
    /// </summary>
    public enum Gender
    {
        Male = 1,
        Female = 2
    }
}
