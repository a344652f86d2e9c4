// Stand-in for the host program's side of the plug-in interface: the host's property store and
// status channel (CEDCSender) and its error reporting (ErrorHandler). The real ones live in the
// host, which is not in this repo; these keep what they are told, and print it.
using System;
using System.Collections.Generic;

namespace EDCSender
{
    public class CEDCSender
    {
        public static Guid GUID_EDCPBase = new Guid("6f1c2a4e-8d3b-4f5a-9c7e-2b1d0e3f4a5c");

        /// <summary>The host's store, read and written by name.</summary>
        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>Every change the plug-in reported, such as base.scale, in order.</summary>
        public readonly List<KeyValuePair<string, object>> Changes = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// 0 and the stored value when the name is stored, 1 otherwise.
        /// </summary>
        public int Read(string name, ref object value, IntPtr reserved)
        {
            lock (Properties)
            {
                object stored;
                if (!Properties.TryGetValue(name, out stored))
                {
                    return 1;
                }
                value = stored;
                return 0;
            }
        }

        public void Write(string name, ref object value)
        {
            lock (Properties)
            {
                Properties[name] = value;
            }
        }

        public void OnChange(Guid component, string name, ref object value)
        {
            lock (Changes)
            {
                Changes.Add(new KeyValuePair<string, object>(name, value));
            }
            Console.WriteLine("host: {0} = {1}", name, value);
        }

        /// <summary>
        /// The host redraws its status here; the stand-in has nothing to redraw.
        /// </summary>
        public void Refresh()
        {
        }
    }

    public class ErrorHandler
    {
        /// <summary>Every error reported: an Exception or an error ID.</summary>
        public readonly List<object> Errors = new List<object>();

        public void ReportError(object sender, Exception error)
        {
            Keep(error);
        }

        public void ReportError(object sender, int errorID)
        {
            Keep(errorID);
        }

        private void Keep(object error)
        {
            lock (Errors)
            {
                Errors.Add(error);
            }
            Console.WriteLine("host: error {0}", error);
        }
    }
}
