/*
 * Groups one patient's information with lists of that patient's visits, operations, attachments
 * and chronic diseases into one serializable object, plus an InfoType byte.
 */
namespace E_ClinicCommonFiles
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class PatientCompleteInfoModel
    {
        public PatientInformation PatientInformation { get; set; }
        public List<Visitors> Visits { get; set; }
        public List<Operations> Operations { get; set; }
        public List<VisitsAttachments> VisitsAttachments { get; set; }
        public List<ChronicDiseases> ChronicDiseases { get; set; }
        public Byte InfoType { get; set; }
    }
}
