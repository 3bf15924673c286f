// Small replacement for the SharpSSH library's Scp class, with only the members the program calls:
// it hands the SSH and SCP work on to SSH.NET, logging in on port 22 with the added identity files.
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    public class Scp
    {
        readonly string host;
        readonly string user;
        readonly List<PrivateKeyFile> keys = new List<PrivateKeyFile>();
        SshClient ssh;
        ScpClient scp;

        public bool Recursive { get; set; }

        public Scp(string host, string user)
        {
            this.host = host;
            this.user = user;
        }

        public void AddIdentityFile(string path)
        {
            keys.Add(new PrivateKeyFile(path));
        }

        public void Connect()
        {
            var info = new ConnectionInfo(host, 22, user, new PrivateKeyAuthenticationMethod(user, keys.ToArray()));
            ssh = new SshClient(info);
            ssh.Connect();
            scp = new ScpClient(info);
            scp.Connect();
        }

        /// <summary>
        /// Creates the remote directory with its parents; one that exists already is kept.
        /// </summary>
        public void Mkdir(string dir)
        {
            var command = ssh.RunCommand("mkdir -p '" + dir.Replace("'", "'\\''") + "'");
            if (command.ExitStatus != 0)
            {
                throw new IOException(command.Error);
            }
        }

        public void Put(string localPath, string remotePath)
        {
            scp.Upload(new FileInfo(localPath), remotePath);
        }

        public void Close()
        {
            scp?.Dispose();
            ssh?.Dispose();
        }
    }
}
