// Stand-in for the remote storage service: its settings file (users, program keys, REST browse, files folder).
// Plain text, one "key = value" a line, '#' starts a comment:
//   files = files                       folder for the users' files (relative to this file; default "files")
//   restbrowse = off                    on: REST browse is served (its probe answers 401); off: 404
//   publickey = YOUR_PUBLIC_PROGRAM_KEY_HERE
//   privatekey = YOUR_PRIVATE_PROGRAM_KEY_HERE
//   user = alice password=secret123 quota=1024 maxfilesize=100 [locked=yes] [status=22] [otp=428913]
//   fail = resumebinaryupload 4901 2    the next 2 calls of that command answer that status (1 when no count given)
// quota and maxfilesize are MiB; status makes requesttoken and getinfo answer that status (20 expired, 22 reset);
// otp makes sign-in a second step: requesttoken answers 508 (captchaURL, validateid), the code is drawn in the image.
using System;
using System.Collections.Generic;
using System.IO;

namespace StorageService
{
    public class User
    {
        public string Name, Password = "", Status = "", Otp = "";
        public long QuotaMiB = 1024, MaxFileMiB = 100;
        public bool Locked;
        public long Quota => QuotaMiB << 20;
        public long MaxFile => MaxFileMiB << 20;
    }

    public class Fail
    {
        public string Status;
        public int Left;
    }

    public class Settings
    {
        public string Files;
        public bool RestBrowse;
        public List<string> Keys = new List<string>();
        public Dictionary<string, Fail> Fails = new Dictionary<string, Fail>();
        public Dictionary<string, User> Users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);

        public static Settings Load(string path)
        {
            var s = new Settings { Files = "files" };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant(), value = line.Substring(eq + 1).Trim();
                if (key == "files") s.Files = value;
                else if (key == "restbrowse") s.RestBrowse = value.ToLowerInvariant() == "on" || value.ToLowerInvariant() == "yes";
                else if (key == "publickey" || key == "privatekey") s.Keys.Add(value);
                else if (key == "fail")
                {
                    string[] f = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    s.Fails[f[0]] = new Fail { Status = f[1], Left = f.Length > 2 ? int.Parse(f[2]) : 1 };
                }
                else if (key == "user")
                {
                    string[] parts = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    var u = new User { Name = parts[0] };
                    for (int i = 1; i < parts.Length; i++)
                    {
                        int e = parts[i].IndexOf('=');
                        if (e <= 0) continue;
                        string k = parts[i].Substring(0, e).ToLowerInvariant(), v = parts[i].Substring(e + 1);
                        if (k == "password") u.Password = v;
                        else if (k == "quota") u.QuotaMiB = long.Parse(v);
                        else if (k == "maxfilesize") u.MaxFileMiB = long.Parse(v);
                        else if (k == "locked") u.Locked = v.ToLowerInvariant() == "yes";
                        else if (k == "status") u.Status = v;
                        else if (k == "otp") u.Otp = v;
                    }
                    s.Users[u.Name] = u;
                }
            }
            s.Files = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), s.Files));
            return s;
        }
    }
}
