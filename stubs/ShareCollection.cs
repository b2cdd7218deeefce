// Stand-in for the Windows share list of a server (NetShareEnum and \\server\share paths), which
// Linux lacks. The network is a folder tree: the shares of a server are the folders under
// <ShareRoot>/<server>, ShareRoot being a value of HKLM\Software\BeldaLio\ANS_3, and a share's
// Root is its folder. smbnetfs mounts a real SMB network in that shape.
namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
    using Microsoft.Win32;
    using System.Collections;
    using System.IO;

    public class Share
    {
        public readonly string NetName;
        public readonly DirectoryInfo Root;
        public readonly bool IsFileSystem = true;

        public Share(DirectoryInfo root)
        {
            this.Root = root;
            this.NetName = root.Name;
        }
    }

    public class ShareCollection
    {
        private readonly ArrayList shares = new ArrayList();

        public int Count
        {
            get { return this.shares.Count; }
        }

        public Share this[int index]
        {
            get { return (Share) this.shares[index]; }
        }

        /// <summary>
        /// Throws when no share root is set or the server has no folder under it, as an
        /// unreachable server does.
        /// </summary>
        public static ShareCollection GetShares(string server)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\BeldaLio\ANS_3");
            string root = (string) key.GetValue("ShareRoot");
            key.Close();
            ShareCollection collection = new ShareCollection();
            foreach (DirectoryInfo folder in new DirectoryInfo(Path.Combine(root, server)).GetDirectories())
            {
                collection.shares.Add(new Share(folder));
            }
            return collection;
        }
    }
}
