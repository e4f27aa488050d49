/*
 * Maps one sent file to a row with a database-generated identity key, recording its transmission,
 * folder pair, file name, MRN, LRN, message type, scenario guids and response folder. Three
 * properties are marked NotMapped, so they live only on the object in memory and are not restored
 * when the row is read back.
 */
namespace ZallaDor.Clonet.DomainClasses
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    public class SentFile 
    {
        
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int SentFileId { get; set; }

        [Column("Transmission", TypeName = "int")]
        public int TransmissionId { get; set; }

        [Column("FolderPairName", TypeName = "nvarchar")]
        [MaxLength(260)]
        public string FolderPairName { get; set; }

        [Column("FileName", TypeName = "nvarchar")]
        [MaxLength(260)]
        public string FileName { get; set; }

        /// <summary>
        /// MRN, LRN and VANGuidScenare each carry an Index attribute, so they get a database index,
        /// which none of the other file classes declare.
        /// </summary>
        [Column("MRN", TypeName = "nvarchar")]
        [MaxLength(40), Index]
        public string MRN { get; set; }

        [Column("LRN", TypeName = "nvarchar")]
        [MaxLength(40), Index]
        public string LRN { get; set; }

        [Column("MessageType", TypeName = "nvarchar")]
        [MaxLength(6)]
        public string MessageType { get; set; }

        [Column("GRCGuidScenare", TypeName = "nvarchar")]
        [MaxLength(50)]
        public string GRCGuidScenare { get; set; }

        [NotMapped]
        public string DeclarantId { get; set; }

        [NotMapped]
        public bool IsNSCEnvelope { get; set; }

        [Column("ResponseFolderPath", TypeName = "nvarchar")]
        [MaxLength(260)]
        public string ResponseFolderPath { get; set; }

        [Column("VANGuidScenare", TypeName = "nvarchar")]
        [MaxLength(50), Index]
        public string VANGuidScenare { get; set; }

        [NotMapped]
        public bool IsForTesting { get; set; }
    }
}
