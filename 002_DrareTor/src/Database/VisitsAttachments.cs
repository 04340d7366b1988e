using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DrareTor.Database;

/// <summary>
/// One file linked to a visit. Only the name is stored, and DeleteVisitsAttachmentsTrigger removes
/// the row when its visit is deleted.
/// </summary>
public class VisitsAttachments
{

    [DatabaseGenerated(DatabaseGeneratedOption.Identity), Key]
    public long Id { get; set; }//will represent the attachment it self

    public long VisitId { get; set; }//from the Visitors table this is the visit the file is attached to

    public string FileName { get; set; }//the name of the file which will fetch it back

    [ForeignKey("VisitId")]
    public virtual Visitors Visitors { get; set; }
}
