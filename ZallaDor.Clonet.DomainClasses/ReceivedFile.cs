/*
 * Records one received file as a row with a database-generated identity key, linked to a
 * transmission by TransmissionId and carrying the file's names, MRN, LRN, message type and the two
 * scenario guid strings.
 */
namespace ZallaDor.Clonet.DomainClasses
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    public class ReceivedFile
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ReceivedFileId { get; set; }

        /// <summary>
        /// Unlike the sent-file classes, this property maps to a column named TransmissionId rather
        /// than Transmission.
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

        /// <summary>
        /// Values longer than six characters fail length validation.
        /// </summary>
        [Column("MessageType", TypeName = "nvarchar")]
        [MaxLength(6)]
        public string MessageType { get; set; }

        [Column("GRCGuidScenare", TypeName = "nvarchar")]
        [MaxLength(50)]
        public string GRCGuidScenare { get; set; }

        [Column("VANGuidScenare", TypeName = "nvarchar")]
        [MaxLength(50)]
        public string VANGuidScenare { get; set; }
    }
}
