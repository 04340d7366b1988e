using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DrareTor.Database;

/// <summary>
/// Root record. Deleting a patient removes their chronic diseases, operations and visits through
/// triggers, and the visit and operation attachments follow.
/// </summary>
public class PatientInformation
{
    /// <summary>
    /// The collections start empty rather than null, so items can be added without checks.
    /// </summary>
    public PatientInformation()
    {
        ChronicDiseases = new HashSet<ChronicDiseases>();
        Operations = new HashSet<Operations>();
        Visitors = new HashSet<Visitors>();
    }

    [DatabaseGenerated(DatabaseGeneratedOption.Identity), Key]
    public long Id { get; set; }//this Id is the selection of the identity of the Patient

    public string Name { get; set; }//the name of the Patient

    /// <summary>
    /// Not nullable, so an unset value is stored as DateTime.MinValue rather than null.
    /// </summary>
    public DateTime BirthDate { get; set; }//the birth date of the Patient

    /// <summary>
    /// Gender is required, unlike the nullable short codes that follow.
    /// </summary>
    public short Gender { get; set; }//the gender of the Patient

    public string Job { get; set; }//the Job of the Patient

    public short? MaritalStatus { get; set; }//the marital status of the Patient

    public string Address { get; set; }//the address of the Patient

    public string PhoneNumber { get; set; }//the phone number of the Patient

    public short? BloodGroup { get; set; }//the blood group of the Patient

    public short? Smoking { get; set; }//the type of smoking and is packs year of smoking

    public bool? Alcohol { get; set; }//the state of the Patient use alcohol no or on occasions is enough

    public string OtherChronic { get; set; }//This is for any other chronic disease 

    public string DrugsAllergy { get; set; }//Drugs that the Patient is allergic to

    public string DrugsUsed { get; set; }//This is to help the doctor know what the Patient is currently using of drugs

    public string PreviousSurgery { get; set; }//This is to help the doctor know if any thing has happened before to the Patient

    public string HospitalVisit { get; set; }//This, in addition, to couple of questions will know if the Patient needed hospitalization for any reason a while ago

    public short? Brestfeeding { get; set; }//this type either the milk is enough or there are supplement feeding

    public string Milestones { get; set; }//this is important for children

    public string Vaccination { get; set; }//this is also important for children

    public string Contraceptive { get; set; }//this is what the female use as contraceptive

    public string Notes { get; set; }//this is to note any other information that may be important like allergic to drugs

    public bool MedicalHistoryChanged { get; set; }

    /// <summary>
    /// FamilyHistory and Fractures are not part of BasicIndex.
    /// </summary>
    public string FamilyHistory { get; set; }

    public string Fractures { get; set; }

    public virtual ICollection<ChronicDiseases> ChronicDiseases { get; set; }
    public virtual ICollection<Operations> Operations { get; set; }

    public virtual ICollection<Visitors> Visitors { get; set; }
}
