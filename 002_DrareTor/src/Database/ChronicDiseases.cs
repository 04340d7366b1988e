using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DrareTor.Database;

/// <summary>
/// Links one patient to one entry of the built-in disease list. A patient may have many such rows.
/// </summary>
public class ChronicDiseases
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity), Key]
    public long Id { get; set; }//the diseases identity

    public long PatientId { get; set; }//the Patient identity

    /// <summary>
    /// This is a short to match CommonChronicDiseases.Id, whose rows use the fixed ids 1 to 10
    /// inserted by AddingCommonChronicDiseases.
    /// </summary>
    public short DiseaseId { get; set; }//from the built in diseases list

    [ForeignKey("DiseaseId")]
    public virtual CommonChronicDiseases CommonChronicDiseases { get; set; }

    [ForeignKey("PatientId")]
    public virtual PatientInformation PatientInformation { get; set; }
}

/// <summary>
/// Lookup table whose ids are written explicitly by the seed inserts and are not generated.
/// </summary>
public class CommonChronicDiseases
{
    public CommonChronicDiseases()
    {
        ChronicDiseases = new HashSet<ChronicDiseases>();
    }
    [Key]
    public short Id { get; set; }

    public string Diseases { get; set; }//the Diseases name it should be here named like "hypertension"

    public virtual ICollection<ChronicDiseases> ChronicDiseases { get; set; }
}



public class DatabaseInforamtion
{
    //version the software works on
    [Key]
    public long Version { get; set; }

    //this is a json string of the fields added by the user
    public string CutomFields { get; set; }
}
