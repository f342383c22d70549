/*
 * Declares FileRelay, a public class whose only member is an empty parameterless constructor.
 */
using RalvoRio.Lorravel;
using System.Web;
using System.Security.Cryptography;
using System.Management;
using Microsoft.VisualBasic;
using static RalvoRio.CBFSLNativeMethod;
namespace RalvoRio.Lorravel
{
    public class FileRelay
    {
        public FileRelay()
        {
        }
    }
}
