/*
 * Stores one visit of a patient: complaint, history, vital signs, checks, diagnosis, treatment,
 * cost and attached files. PatientId ties the visit to PatientInformation, and VisitsAttachments
 * rows point back through VisitId. In the context, deleting a patient removes that patient's
 * visits, and deleting a visit removes its attachments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DrareTor.Database;

public class Visitors
{
    public Visitors()
    {
        VisitsAttachments = new HashSet<VisitsAttachments>();
    }

    [DatabaseGenerated(DatabaseGeneratedOption.Identity), Key]
    public long Id { get; set; }

    public long PatientId { get; set; }

    public string ChiefComplaint { get; set; }

    public string HPI { get; set; }

    public string OtherSystemsReview { get; set; }

    /// <summary>
    /// The vitals are nullable so a visit can be saved without that reading. SYS and DIA are whole
    /// numbers, so fractional readings cannot be kept.
    /// </summary>
    public long? SYS { get; set; }

    public long? DIA { get; set; }

    public long? PulseRate { get; set; }

    public double? BodyTemperature { get; set; }

    public long? RespiratoryRate { get; set; }

    public string HydrationStatus { get; set; }

    public string RequiredCheck { get; set; }

    /// <summary>
    /// Databases from version 38 or earlier get this column through ALTER TABLE in UpdateDatabase.
    /// EnsureCreated adds it only to new files.
    /// </summary>
    public string ImagingTests { get; set; }

    public string ResultOfRequiredCheck { get; set; }

    public string Diagnosis { get; set; }

    public string Notes { get; set; }

    public DateTime DateOfVisiting { get; set; }

    public string Treatment { get; set; }

    public double? Weight { get; set; }

    public string ReferredFrom { get; set; }

    public bool? IsVisitFree { get; set; }

    public long? Spo2 { get; set; }

    public double? BMI { get; set; }

    public double? Height { get; set; }

    public bool? IsVisitReview { get; set; }

    public string CutomFields { get; set; }

    public double? Cost { get; set; }

    [ForeignKey("PatientId")]
    public virtual PatientInformation PatientInformation { get; set; }

    public virtual ICollection<VisitsAttachments> VisitsAttachments { get; set; }
}
