/*
 * Lists a transmission by its id, with an identity key of its own and two true/false flags, IsTest
 * and IsIntrastat, stored as bit columns.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZallaDor.Clonet.DomainClasses
{
    using System.ComponentModel.DataAnnotations;

    
    public class ToConfirmTransmission
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int TransmissionsToConfirmId { get; set; }

        [Column("Transmission", TypeName = "int")]
        public int TransmissionId { get; set; }

        [Column("IsTest", TypeName = "bit")]
        public bool IsTest { get; set; }

        [Column("IsIntrastat", TypeName = "bit")]
        public bool IsIntrastat { get; set; }
    }
}
