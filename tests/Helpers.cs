/*
 * Shared fixtures for the tests: unique temp folders, a polling wait, settings under the ANS_3
 * registry key, a writer for tagged MP3 files and a local FTP server process. The tests change
 * machine-wide settings and the FTP port, so the assembly attribute below makes them run one at a
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldaLio.Tests
{
    static class Helpers
    {
        public static string NewFolder()
        {
            // The Guid's N format gives 32 hex digits with no hyphens, so each call makes a new
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "ans-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            // The deadline is checked before each try, so zero seconds returns false without ever
            // calling done. Otherwise done runs at once and then about once a second, which gives
            // roughly five tries for five seconds.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(1000))
            {
                if (done()) return true;
            }
            return false;
        }

        public static void SetSetting(string name, object value)
        {
            // CreateSubKey also opens an existing key, so a later call with the same name
            // overwrites the value.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\BeldaLio\ANS_3");
            key.SetValue(name, value);
            key.Close();
        }

        /// <summary>An MP3 body of some bytes followed by an ID3v1 tag written byte by byte.</summary>
        public static void WriteTaggedMp3(string path, string title, string artist, string album, string year)
        {
            // This is the 128-byte ID3v1 layout: "TAG" at 0, then 30-byte title, artist and album
            // fields at 3, 33 and 63, and the 4-byte year at 93. Byte 125 stays zero, so byte 126
            // reads as an ID3v1.1 track number; byte 127 is the genre index.
            byte[] tag = new byte[128];
            Put(tag, 0, "TAG"); Put(tag, 3, title); Put(tag, 33, artist); Put(tag, 63, album); Put(tag, 93, year);
            tag[126] = 7;
            tag[127] = 17;
            using (FileStream f = File.Create(path))
            {
                // A thousand zero bytes plus the 128-byte tag make a 1128-byte file, which is the
                // SIZE the service test waits for.
                f.Write(new byte[1000], 0, 1000);
                f.Write(tag, 0, 128);
            }
        }

        static void Put(byte[] tag, int at, string s)
        {
            System.Text.Encoding.ASCII.GetBytes(s, 0, s.Length, tag, at);
        }

        /// <summary>A real FTP server (pyftpdlib) on 127.0.0.1:21 serving dir to anonymous users.</summary>
        public static Process StartFtp(string dir)
        {
            Process p = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 21 -d " + dir)
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            p.ErrorDataReceived += (s, e) => { };
            // Both output streams are read asynchronously, so the server never blocks on a full
            // pipe.
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            // Tries to connect to port 21 up to 100 times, 100 ms apart (about ten seconds), and
            // returns as soon as one connection succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", 21).Close(); return p; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            p.Kill();
            throw new Exception("FTP server did not start");
        }
    }
}
