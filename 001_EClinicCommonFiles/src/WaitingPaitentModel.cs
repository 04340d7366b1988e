/*
 * Serializable summary of a waiting patient in which every field, including BirthDate and Gender,
 * is stored as a string.
 */
using System;

namespace E_ClinicCommonFiles
{
    [Serializable]
    public class WaitingPaitentModel
    {
        public string Name { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string MaritalStatus { get; set; }
        public string Job { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Notes { get; set; }
    }
}
