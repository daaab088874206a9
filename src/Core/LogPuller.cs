/*
 * Answers a log-pull request by zipping the whole logs folder under INSTALLATION_PATH into tmp,
 * hex-encoding the archive and publishing it, with the request's object ID and product name, as a
 * JSON LogPullerModel on the log-puller routing key through RabbitManager. LogPullerModuleMain
 * drives these steps and ZipPreparationDB does the file work, returning null on any failure so
 * that nothing is published.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SyncOCI.Model;
using Newtonsoft.Json;

namespace SyncOCI.Core
{
    class LogPuller
    {

        ConfigManager cm;
        RabbitManager rbMq;

        public LogPuller(ConfigManager cm, RabbitManager rbMq)
        {
            this.cm = cm;
            this.rbMq = rbMq;
        }

        public void LogPullerModuleMain(SyncParameters modelElement)
        {
            cm.logger.Log("DEBUG", "Start LogPullerModuleMain");
            string productName = modelElement.ProductName;
            int objectID = modelElement.ObjectID;

            // The product name comes from the request and becomes part of a file path, so it is
            // checked below before any file is touched.
            string zipFileName = productName + "Logs.zip";
            String startPath = cm.INSTALLATION_PATH + "\\logs";
            String zipPath = cm.INSTALLATION_PATH + "\\tmp\\"+ zipFileName;

            string tmpFolder = Path.GetFullPath(cm.INSTALLATION_PATH + "\\tmp\\");
            // Resolving both paths removes any ".." in the name; a name such as "..\x" lands
            // outside tmp and the request is dropped with an error. The comparison ignores case,
            // as Windows paths do.
            if (!Path.GetFullPath(zipPath).StartsWith(tmpFolder, StringComparison.OrdinalIgnoreCase))
            {
                cm.logger.Log("ERROR", "LogPullerModuleMain - invalid product name for zip file: " + productName);
                return;
            }

            // A null from the zip step, which has logged its error, ends the request here.
            byte[] zipContent = ZipPreparationDB(startPath, zipPath);
            if (zipContent == null)
            {
                return;
            }
            // Hex doubles the size: a 1,000-byte zip becomes 2,000 characters.
            string binContent = BitConverter.ToString(zipContent).Replace("-", "");


            string logPullerModel = JsonConvert.SerializeObject(new LogPullerModel()
                    {
                        ElementObjID = objectID,
                        ModuleName = productName,
                        BinContent = binContent
                    });

            rbMq.Publish(logPullerModel, cm.MQ_LOGPULLER_ROUTING_KEY, rbMq.publishChannelLogPuller);
            cm.logger.Log("INFO", "SendToRabbitSyncParameter - syncParameter with stereotype: " + modelElement.Stereotype + " was sent to Rabbit");
        }

        /// <summary>
        /// Method for retrive a zip file.
        /// </summary>
        /// <param name="startPath">The path with the file</param>
        /// <param name="zipPath">Output path for zip file</param>
        /// <returns></returns>
        private byte[] ZipPreparationDB(string startPath, string zipPath)
        {
            cm.logger.Log("DEBUG", "Start ZipPreparationDB");
            try
            {
                // CreateFromDirectory throws if the destination already exists, so a zip left by
                // an earlier request is deleted first. The new zip stays in tmp after its bytes
                // are read.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                    cm.logger.Log("INFO", " Delete zip file from tmp");
                }
                ZipFile.CreateFromDirectory(startPath, zipPath);
                cm.logger.Log("INFO", " New Zip file created in tmp");
                // Get your zip as a byte array.
                return File.ReadAllBytes(zipPath);
            }
            catch (Exception e)
            {
                // Any failure is logged with its exception type and turned into null for the
                // caller.
                cm.logger.Log("ERROR", "Exception-ZipPreparationDB: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                return null;
            }
        }

    }
}
