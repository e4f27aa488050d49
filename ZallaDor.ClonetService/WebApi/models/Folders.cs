/*
 * Folder settings group: a list of folder pairs and two error folder paths. The constructor makes
 * the list empty, not null.
 */
using System.Collections.Generic;

namespace ZallaDor.ClonetService.WebApi.models
{
    public class Folders
    {
        public Folders()
        {
            FolderPairs = new List<FolderPair>();
        }

        public List<FolderPair> FolderPairs { get; set; }

        public string SendErrorFolderPath { get; set; }

        public string ReceiveErrorFolderPath { get; set; }
    }
}
