/*
 * Plain property-bag classes that describe patients and their visits and operations, with no
 * behaviour of their own. Each visit or operation class inherits every patient field, so one
 * object can carry a patient's details alongside a single visit or operation row.
 */
namespace DrareTor.Models
{
    public class PatientBasicInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The birth date is held both as text and as a DateTime, and nothing here keeps the two in
        /// step.
        /// </summary>
        public string BirthDateString { get; set; }
        public System.DateTime BirthDate { get; set; }
        public string Gender { get; set; }
        public string Job { get; set; }
        public string MaritalStatus { get; set; }
        /// <summary>
        /// Nullable, so an unset marital status can be told apart from index 0.
        /// </summary>
        public short? MaritalStatusShort { get; set; }
        public string Address { get; set; }
        public string PhoneNumber { get; set; }
        public int OperationsCount { get; set; }
        public int VisitsCount { get; set; }
        public bool ContactInfo { get; set; }
        public bool NeedOperations { get; set; }

    }


    public class VisitsBasicInfo : PatientBasicInfo
    {
        /// <summary>
        /// PatientId is declared separately from the inherited Id, so the two can hold different
        /// values.
        /// </summary>
        public long PatientId { get; set; }
        public long VisitId { get; set; }
        public string Diagnosis { get; set; }
    }


    public class GetVisitsModel : PatientBasicInfo
    {
        public long VisitId { get; set; }
        public long PatientId { get; set; }
        public string ChiefComplaint { get; set; }
        public string Diagnosis { get; set; }
        public string Treatment { get; set; }
        public string DateOfVisiting { get; set; }
    }


    public class GetOperationsModel : PatientBasicInfo
    {
        public long OperationId { get; set; }
        public long PatientId { get; set; }
        public string OperationName { get; set; }
        public string Diagnosis { get; set; }
        /// <summary>
        /// The place appears as a nullable index, as text and as a third string, and no code here
        /// derives one from another.
        /// </summary>
        public short? OperationPlaceIndex { get; set; }
        public string OperationPlaceText { get; set; }
        public string OperationPlace { get; set; }
        public string DateOfOperation { get; set; }
    }


    public class OperationsBasicInfo : PatientBasicInfo
    {
        public long PatientId { get; set; }
        public long OperationId { get; set; }
        public string OperationName { get; set; }
    }
}
