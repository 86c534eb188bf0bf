namespace PELDEBEX.ServerCluster.Personal.Backup {
    using System;
    
    
    /// <summary>
    ///   一個強類型的資源類別，用來尋找當地語系化的字串等等。
    /// </summary>
    // 這個類別是由 StronglyTypedResourceBuilder 這個類別
    // 透過類似 ResGen 或 Visual Studio 的工具自動產生的。
    // 若要加入或移除成員，請編輯您的 .ResX 檔，然後重新執行 ResGen
    // (以 /str 作為命令選項)，或重建 VS 專案。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class StringResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal StringResources() {
        }
        
        /// <summary>
        ///   傳回這個類別使用的快取的 ResourceManager 執行個體。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PELDEBEX.ServerCluster.Personal.Backup.StringResources", typeof(StringResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   覆寫目前執行緒的 CurrentUICulture 屬性，對
        ///   所有資源查閱執行緒使用這個強類型的資源類別。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Backup Complete.
        /// </summary>
        internal static string BackupComplete {
            get {
                return ResourceManager.GetString("BackupComplete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Backup Sql Server.
        /// </summary>
        internal static string BackupSqlServer {
            get {
                return ResourceManager.GetString("BackupSqlServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Delete Files.
        /// </summary>
        internal static string DeleteFiles {
            get {
                return ResourceManager.GetString("DeleteFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Backup is in process, please try later.
        /// </summary>
        internal static string Message_BackupBusy {
            get {
                return ResourceManager.GetString("Message_BackupBusy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Prepare Audio Visual File.
        /// </summary>
        internal static string PreparingAudioVisualFile {
            get {
                return ResourceManager.GetString("PreparingAudioVisualFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Prepare depot file.
        /// </summary>
        internal static string PreparingDepotFile {
            get {
                return ResourceManager.GetString("PreparingDepotFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Prepare Index File.
        /// </summary>
        internal static string PreparingIndexFile {
            get {
                return ResourceManager.GetString("PreparingIndexFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Prepare Process File.
        /// </summary>
        internal static string PreparingProcessFile {
            get {
                return ResourceManager.GetString("PreparingProcessFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Prepare Runtime File.
        /// </summary>
        internal static string PreparingRuntimeFile {
            get {
                return ResourceManager.GetString("PreparingRuntimeFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Process Files.
        /// </summary>
        internal static string ProcessFiles {
            get {
                return ResourceManager.GetString("ProcessFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   InfoFlo.
        /// </summary>
        internal static string ProductBaseName {
            get {
                return ResourceManager.GetString("ProductBaseName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Reading File ....
        /// </summary>
        internal static string ReadingFile {
            get {
                return ResourceManager.GetString("ReadingFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Read Files.
        /// </summary>
        internal static string ReadingFiles {
            get {
                return ResourceManager.GetString("ReadingFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Restore Complete.
        /// </summary>
        internal static string RestoreComplete {
            get {
                return ResourceManager.GetString("RestoreComplete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Restore Complete, the service status will be unknow, please restart InfoFlo service manually.
        /// </summary>
        internal static string RestoreCompleteWithServicesStartFailed {
            get {
                return ResourceManager.GetString("RestoreCompleteWithServicesStartFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Restore Files.
        /// </summary>
        internal static string RestoreFiles {
            get {
                return ResourceManager.GetString("RestoreFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Restore Sql Server.
        /// </summary>
        internal static string RestoreSqlServer {
            get {
                return ResourceManager.GetString("RestoreSqlServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Save Bak File.
        /// </summary>
        internal static string SaveBackupInfo {
            get {
                return ResourceManager.GetString("SaveBackupInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Start Service.
        /// </summary>
        internal static string StartService {
            get {
                return ResourceManager.GetString("StartService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Stop Service.
        /// </summary>
        internal static string StopService {
            get {
                return ResourceManager.GetString("StopService", resourceCulture);
            }
        }
    }
}
