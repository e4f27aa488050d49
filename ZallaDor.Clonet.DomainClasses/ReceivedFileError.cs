/*
 * Holds the same fields as a received file plus an ErrorDescription, as one row with a
 * database-generated identity key that is tied to a transmission through TransmissionId.
 */
namespace ZallaDor.Clonet.DomainClasses
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    public class ReceivedFileError
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ReceivedFileErrorId { get; set; }

        /// <summary>
        /// Stored under the column name TransmissionId, matching ReceivedFile but not the sent-file
        /// classes, which use Transmission.
        /// </summary>
        [Column("TransmissionId", TypeName = "int")]
        public int TransmissionId { get; set; }

        [Column("FolderPairName", TypeName = "nvarchar")]
        [MaxLength(260)]
        public string FolderPairName { get; set; }

        [Column("FileName", TypeName = "nvarchar")]
        [MaxLength(260)]
        public string FileName { get; set; }

        [Column("MRN", TypeName = "nvarchar")]
        [MaxLength(40)]
        public string MRN { get; set; }

        [Column("LRN", TypeName = "nvarchar")]
        [MaxLength(40)]
        public string LRN { get; set; }

        [Column("MessageType", TypeName = "nvarchar")]
        [MaxLength(6)]
        public string MessageType { get; set; }

        [Column("GRCGuidScenare", TypeName = "nvarchar")]
        [MaxLength(50)]
        public string GRCGuidScenare { get; set; }

        /// <summary>
        /// With no MaxLength attribute, this text column has no declared length limit, unlike every
        /// other string property in this class.
        /// </summary>
        [Column("ErrorDescription", TypeName = "nvarchar")]
        public string ErrorDescription { get; set; }

        [Column("VANGuidScenare", TypeName = "nvarchar")]
        [MaxLength(50)]
        public string VANGuidScenare { get; set; }
    }
}
