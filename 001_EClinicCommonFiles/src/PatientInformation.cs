/*
 * Serializable patient record holding identity, contact details, medical and social history, and
 * coded values such as BloodGroup and Smoking, which are stored as nullable shorts.
 */
namespace E_ClinicCommonFiles
{
    using System;
    
    [Serializable]
    public class PatientInformation
    {
        /// <summary>
        /// ChronicDiseases, Operations and Visitors each hold a long PatientId of the same type as
        /// this Id.
        /// </summary>
        public long Id { get; set; }
        public string Name { get; set; }
        public short Gender { get; set; }
        public string Job { get; set; }
        public Nullable<short> MaritalStatus { get; set; }
        public string Address { get; set; }
        public string PhoneNumber { get; set; }
        public string OtherChronic { get; set; }
        public string HospitalVisit { get; set; }
        public string PreviousSurgery { get; set; }
        public string Fractures { get; set; }
        public string FamilyHistory { get; set; }
        public string DrugsAllergy { get; set; }
        public string DrugsUsed { get; set; }
        public Nullable<short> BloodGroup { get; set; }
        public Nullable<short> Smoking { get; set; }
        public Nullable<bool> Alcohol { get; set; }
        public Nullable<short> Brestfeeding { get; set; }
        public string Milestones { get; set; }
        public string Vaccination { get; set; }
        public string Contraceptive { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// BirthDate is not nullable, so a record that never sets it carries DateTime.MinValue
        /// instead of null.
        /// </summary>
        public System.DateTime BirthDate { get; set; }
        public bool MedicalHistoryChanged { get; set; }
    }
}
