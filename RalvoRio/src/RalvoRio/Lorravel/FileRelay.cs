/*
 * Declares a public class with an empty constructor, no fields and no methods.
 */
using System.Net.Http;

namespace RalvoRio.Lorravel
{
    public class FileRelay
    {
        public FileRelay() { 
        }
    }
}
