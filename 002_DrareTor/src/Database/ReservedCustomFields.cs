/*
 * Maps a table of named custom fields with generated Ids and a required Name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DrareTor.Database;

public class ReservedCustomFields
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity), Key]
    public long Id { get; set; }

    [Required]
    public string Name { get; set; }
}
