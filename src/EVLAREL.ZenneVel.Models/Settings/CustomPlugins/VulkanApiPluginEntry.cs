using System;
using System.IO;
using EVLAREL.ZenneVel.Common;

namespace EVLAREL.ZenneVel.Models.Settings.CustomPlugins
{
    public class VulkanApiPluginEntry : CustomPluginEntry
    {
        private readonly ApplicationPaths _appPaths = new();
        private string _gamePath;

        /// <summary>
        /// This constructor leaves the game path null, so Load and Unload return false until a path
        /// is given.
        /// </summary>
        public VulkanApiPluginEntry()
        {
            
        }

        public VulkanApiPluginEntry(string gamePath)
        {
            _gamePath = gamePath;
        }
        
        /// <summary>
        /// Copies the plugins-folder file named by ExecuteName into the game folder, overwriting
        /// any existing copy.
        /// </summary>
        public override bool Load()
        {
            // Every exception, including a null ExecuteName or a locked destination file, is
            // turned into a false result.
            try
            {
                //Path of vulkan dll in launcher
                var pathOfFile = Path.Combine(_appPaths.GetPluginsFolderPath(), ExecuteName);

                //Return if launcher dll not exists
                if (!File.Exists(pathOfFile))
                    return false;

                //Return if game path not exists
                if (string.IsNullOrWhiteSpace(_gamePath))
                    return false;

                //Path of vulkan dll in game directory
                var pathOfDest = Path.Combine(_gamePath, ExecuteName);

                //Copy to destination path
                File.Copy(pathOfFile, pathOfDest, true);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool Unload()
        {
            try
            {
                //Return if game path not exists
                if (string.IsNullOrWhiteSpace(_gamePath))
                    return false;
                
                //Delete vulkan dll in game directory
                File.Delete(Path.Combine(_gamePath, ExecuteName));
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
