/*
 * Serializable record of one patient visit: the complaint and history text, vital signs,
 * measurements, diagnosis, treatment and billing flags. It is linked to a patient both by
 * PatientId and by an optional PatientInformation object.
 */
namespace E_ClinicCommonFiles
{
    using System;
    
    [Serializable]
    public class Visitors
    {
        public long Id { get; set; }
        public long PatientId { get; set; }
        public string ChiefComplaint { get; set; }
        public string HPI { get; set; }
        public string OtherSystemsReview { get; set; }
        public Nullable<long> SYS { get; set; }
        public Nullable<long> DIA { get; set; }
        public Nullable<long> PulseRate { get; set; }
        public Nullable<double> BodyTemperature { get; set; }
        public Nullable<long> RespiratoryRate { get; set; }
        public string HydrationStatus { get; set; }
        public string RequiredCheck { get; set; }
        public string ResultOfRequiredCheck { get; set; }
        public string Dignosis { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// DateOfVisiting is not nullable, so an unset value becomes DateTime.MinValue.
        /// </summary>
        public System.DateTime DateOfVisiting { get; set; }
        public string Treatment { get; set; }
        public Nullable<double> Weight { get; set; }
        public string ReferredFrom { get; set; }
        public Nullable<bool> IsVisitFree { get; set; }
        public Nullable<long> Spo2 { get; set; }
        /// <summary>
        /// BMI is stored apart from Weight and Height, and this class does not work it out from
        /// them, so it can differ from those two values.
        /// </summary>
        public Nullable<double> BMI { get; set; }
        public Nullable<double> Height { get; set; }
        public Nullable<bool> IsVisitReview { get; set; }
        public string CutomFields { get; set; }
        
        /// <summary>
        /// If this property is set, the whole PatientInformation object is serialized along with
        /// the visit.
        /// </summary>
        public virtual PatientInformation PatientInformation { get; set; }
    }
}
