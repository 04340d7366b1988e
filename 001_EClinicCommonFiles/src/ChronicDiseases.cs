/*
 * Serializable link between one patient, by PatientId, and one chronic disease code.
 */
namespace E_ClinicCommonFiles
{
    using System;

    [Serializable]
    public class ChronicDiseases
    {
        public long Id { get; set; }
        public long PatientId { get; set; }
        public short DiseaseId { get; set; }
    }
}
