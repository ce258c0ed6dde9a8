// Stand-in for Steam through Steamworks.NET: the player's cloud files, kept in a folder on this
// machine (Steam/userdata/<app id>/remote under the local application data), so that they stay
// there after a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        private static readonly Dictionary<ulong, byte[]> asyncReads = new Dictionary<ulong, byte[]>();

        private static string Folder
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Steam", "userdata", SteamAPI.AppId.ToString(), "remote");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            try
            {
                using (var file = File.Create(Path.Combine(Folder, pchFile)))
                {
                    file.Write(pvData, 0, cubData);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            using (var file = File.OpenRead(Path.Combine(Folder, pchFile)))
            {
                return file.Read(pvData, 0, cubDataToRead);
            }
        }

        public static SteamAPICall_t FileWriteAsync(string pchFile, byte[] pvData, uint cubData)
        {
            var written = FileWrite(pchFile, pvData, (int)cubData);
            return SteamAPI.Answer(SteamAPI.NewCall(), new RemoteStorageFileWriteAsyncComplete_t { m_eResult = written ? EResult.k_EResultOK : EResult.k_EResultFail });
        }

        public static SteamAPICall_t FileReadAsync(string pchFile, uint nOffset, uint cubToRead)
        {
            var call = SteamAPI.NewCall();
            var result = new RemoteStorageFileReadAsyncComplete_t { m_hFileReadAsync = call, m_eResult = EResult.k_EResultFail };
            if (FileExists(pchFile))
            {
                var data = File.ReadAllBytes(Path.Combine(Folder, pchFile)).Skip((int)nOffset).Take((int)cubToRead).ToArray();
                asyncReads[call.m_SteamAPICall] = data;
                result.m_eResult = EResult.k_EResultOK;
                result.m_cubRead = (uint)data.Length;
            }
            return SteamAPI.Answer(call, result);
        }

        /// <summary>Copies the data of a completed FileReadAsync; each read's data can be taken once.</summary>
        public static bool FileReadAsyncComplete(SteamAPICall_t hReadCall, byte[] pvBuffer, uint cubToRead)
        {
            if (!asyncReads.TryGetValue(hReadCall.m_SteamAPICall, out var data))
            {
                return false;
            }
            asyncReads.Remove(hReadCall.m_SteamAPICall);
            Array.Copy(data, pvBuffer, Math.Min(data.Length, (int)cubToRead));
            return true;
        }

        public static bool FileExists(string pchFile)
        {
            return File.Exists(Path.Combine(Folder, pchFile));
        }

        public static int GetFileSize(string pchFile)
        {
            return FileExists(pchFile) ? (int)new FileInfo(Path.Combine(Folder, pchFile)).Length : 0;
        }

        public static bool FileDelete(string pchFile)
        {
            if (!FileExists(pchFile))
            {
                return false;
            }
            File.Delete(Path.Combine(Folder, pchFile));
            return true;
        }

        public static int GetFileCount()
        {
            return Files().Length;
        }

        public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes)
        {
            var file = Files()[iFile];
            pnFileSizeInBytes = (int)file.Length;
            return file.Name;
        }

        private static FileInfo[] Files()
        {
            return new DirectoryInfo(Folder).GetFiles().OrderBy(file => file.Name, StringComparer.Ordinal).ToArray();
        }
    }
}
