/*
 * Stores a sent-file row that also carries error text, with a database-generated identity key, the
 * transmission it belongs to, folder pair, file name, MRN, LRN and message type.
 */
namespace ZallaDor.Clonet.DomainClasses
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    public class SentFileError
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int SentFileErrorId { get; set; }

        /// <summary>
        /// The property maps to the column Transmission, not TransmissionId.
        /// </summary>
        [Column("Transmission", TypeName = "int")]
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

        /// <summary>
        /// No MaxLength is set, so the text length is not capped the way the other string columns
        /// are.
        /// </summary>
        [Column("ErrorDescription", TypeName = "nvarchar")]
        public string ErrorDescription { get; set; }
    }
}
