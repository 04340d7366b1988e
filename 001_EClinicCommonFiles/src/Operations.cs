/*
 * Serializable record of one surgery for a patient: the staff names, date, diagnosis and notes.
 * Several of its choices are kept as a nullable short index beside a matching text field, for
 * example SurgeryLocationIndex with SurgeryLocationText.
 */
namespace E_ClinicCommonFiles
{
    using System;
    
    [Serializable]
    public class Operations
    {
        public long Id { get; set; }
        public long PatientId { get; set; }
        public string SurgeonName { get; set; }
        public string AssistantName { get; set; }
        public string AnesthetistName { get; set; }
        public string Dignosis { get; set; }
        public DateTime OperationDate { get; set; }
        public string OperationName { get; set; }
        public Nullable<bool> SurgeryType { get; set; }
        public Nullable<short> SurgerySite { get; set; }
        public Nullable<short> SurgeryLocationIndex { get; set; }
        public string SurgeryLocationText { get; set; }
        public Nullable<short> AnesthesiaTypeIndex { get; set; }
        public string AnesthesiaTypeText { get; set; }
        public string OperationPlaceText { get; set; }
        public Nullable<short> OperationPlaceTIndex { get; set; }
        public string HPExam { get; set; }
        public string Notes { get; set; }
        public string FollowUp { get; set; }
        
        /// <summary>
        /// When an Operations object is serialized, the PatientInformation it refers to, if set,
        /// goes into the same bytes.
        /// </summary>
        public virtual PatientInformation PatientInformation { get; set; }
    }
}
