using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DrareTor.Database;

/// <summary>
/// One surgical operation for a patient. It is removed by trigger when its patient is deleted, and
/// deleting it removes its attachment rows.
/// </summary>
public class Operations
{
    public Operations()
    {
        OperationsAttachments = new HashSet<OperationsAttachments>();
    }

    [DatabaseGenerated(DatabaseGeneratedOption.Identity), Key]
    public long Id { get; set; }//will represent the operation it self

    public long PatientId { get; set; }//from the Patient table this is essential to know what the patient has been operated on

    public string SurgeonName { get; set; }

    public string AssistantName { get; set; }

    public string AnesthetistName { get; set; }

    public string Dignosis { get; set; }

    /// <summary>
    /// This is not nullable, so every operation row stores a date.
    /// </summary>
    public DateTime OperationDate { get; set; }

    public string OperationName { get; set; }

    /// <summary>
    /// The nullable value types below stay null when nothing was chosen, which keeps "not entered"
    /// apart from 0 or false.
    /// </summary>
    public bool? SurgeryType { get; set; }

    public short? SurgerySite { get; set; }

    /// <summary>
    /// Each ...Index column has a ...Text partner. Both are nullable and are stored independently.
    /// </summary>
    public short? SurgeryLocationIndex { get; set; }

    public string SurgeryLocationText { get; set; }

    public short? AnesthesiaTypeIndex { get; set; }

    public string AnesthesiaTypeText { get; set; }

    public short? OperationPlaceIndex { get; set; }

    public string OperationPlaceText { get; set; }

    public string HPExam { get; set; }

    public string Notes { get; set; }

    public string FollowUp { get; set; }
    /// <summary>
    /// Nullable, so a missing cost is kept apart from a cost of 0.
    /// </summary>
    public double? Cost { get; set; }

    [ForeignKey("PatientId")]
    public virtual PatientInformation PatientInformation { get; set; }

    public virtual ICollection<OperationsAttachments> OperationsAttachments { get; set; }

}


/// <summary>
/// Only the file name is stored here. The row is deleted by OperationsAttachmentsTrigger when its
/// operation is deleted.
/// </summary>
public class OperationsAttachments
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity), Key]
    public long Id { get; set; }//will represent the attachment it self

    public long OperationId { get; set; }//from the Operations table this is the operation the file is attached to

    public string FileName { get; set; }//the name of the file which will fetch it back

    [ForeignKey("OperationId")]
    public virtual Operations Operations { get; set; }
}
