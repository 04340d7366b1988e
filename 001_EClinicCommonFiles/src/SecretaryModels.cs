/*
 * Serializable models for the secretary side. PatientBasicInfo carries the patient fields,
 * SecretaryVisitor carries one visit's measurements, SecretaryPatientCompleteInfoModel bundles
 * both with that visit's attachments, and SecretaryAttachment carries a single attachment. Each
 * message model has an InfoType byte next to its payload.
 */
namespace E_ClinicCommonFiles
{
    using System;
    using System.Collections.Generic;
    
    /// <summary>
    /// Has the same fields as PatientInformation except Id, so it cannot point to an existing
    /// patient row by itself. Because the two types are unrelated, moving values between them means
    /// copying each property by hand.
    /// </summary>
    [Serializable]
    public class PatientBasicInfo
    {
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
        public System.DateTime BirthDate { get; set; }
        public bool MedicalHistoryChanged { get; set; }
    }


    [Serializable]
    public class SecretaryVisitor
    {
        /// <summary>
        /// Unlike Visitors.Id, VisitId is nullable, so a visit can be sent without a number set.
        /// </summary>
        public Nullable<long> VisitId { get; set; }
        public Nullable<long> SYS { get; set; }
        public Nullable<long> DIA { get; set; }
        public Nullable<long> PulseRate { get; set; }
        public Nullable<double> BodyTemperature { get; set; }
        public Nullable<long> RespiratoryRate { get; set; }
        public Nullable<long> Spo2 { get; set; }
        public Nullable<double> Weight { get; set; }
        public Nullable<double> Height { get; set; }
        /// <summary>
        /// Cost, IsVisitFree and IsVisitReview are separate fields, and nothing in this class makes
        /// them agree with one another.
        /// </summary>
        public Nullable<double> Cost { get; set; }
        public Nullable<bool> IsVisitFree { get; set; }
        public Nullable<bool> IsVisitReview { get; set; }
        public string ReferredFrom { get; set; }
        /// <summary>
        /// ExpectedDateOfVisit is not nullable and defaults to DateTime.MinValue when it is not
        /// set.
        /// </summary>
        public DateTime ExpectedDateOfVisit { get; set; }
        public string Notes { get; set; }
        public string WhichMenu { get; set; }
        /// <summary>
        /// These six values are strings, not numbers, so any text is accepted and nothing here
        /// checks it.
        /// </summary>
        public string VAWithoutCL { get; set; }
        public string VAWithoutCR { get; set; }
        public string VAWithCL { get; set; }
        public string VAWithCR { get; set; }
        public string IOPL { get; set; }
        public string IOPR { get; set; }

        /// <summary>
        /// The DV_ group and the NV_ group below each hold the same six names in R and L pairs,
        /// twelve fields per group. All of them are nullable doubles, so a value that was not
        /// entered stays null instead of 0.
        /// </summary>
        public Nullable<double> DV_SPHR { get; set; }
        public Nullable<double> DV_SPHL { get; set; }
        public Nullable<double> DV_CYLR { get; set; }
        public Nullable<double> DV_CYLL { get; set; }
        public Nullable<double> DV_AXR { get; set; }
        public Nullable<double> DV_AXL { get; set; }
        public Nullable<double> DV_PrismR { get; set; }
        public Nullable<double> DV_PrismL { get; set; }
        public Nullable<double> DV_BaseR { get; set; }
        public Nullable<double> DV_BaseL { get; set; }
        public Nullable<double> DV_IPDR { get; set; }
        public Nullable<double> DV_IPDL { get; set; }

        public Nullable<double> NV_SPHR { get; set; }
        public Nullable<double> NV_SPHL { get; set; }
        public Nullable<double> NV_CYLR { get; set; }
        public Nullable<double> NV_CYLL { get; set; }
        public Nullable<double> NV_AXR { get; set; }
        public Nullable<double> NV_AXL { get; set; }
        public Nullable<double> NV_PrismR { get; set; }
        public Nullable<double> NV_PrismL { get; set; }
        public Nullable<double> NV_BaseR { get; set; }
        public Nullable<double> NV_BaseL { get; set; }
        public Nullable<double> NV_IPDR { get; set; }
        public Nullable<double> NV_IPDL { get; set; }
    }

    [Serializable]
    public class SecretaryPatientCompleteInfoModel
    {
        public PatientBasicInfo PatientBasicInfo { get; set; }
        public SecretaryVisitor SecretaryVisitor { get; set; }
        /// <summary>
        /// Each VisitsAttachments carries its file bytes, so the serialized size of this model
        /// grows with every attachment in the list.
        /// </summary>
        public List<VisitsAttachments> VisitsAttachments { get; set; }
        public Byte InfoType { get; set; }
        public bool IsMedicalHistoryUpdated { get; set; }
    }

    /// <summary>
    /// Carries one attachment together with the patient fields, plus an IsAdded flag, instead of a
    /// whole list.
    /// </summary>
    [Serializable]
    public class SecretaryAttachment
    {
        public PatientBasicInfo PatientBasicInfo { get; set; }
        public VisitsAttachments Attachment { get; set; }
        public bool IsAdded { get; set; }
        public Byte InfoType { get; set; }
    }
}
