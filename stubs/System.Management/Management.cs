// Stand-in for WMI, which Mono's System.Management doesn't serve: just the members that
// RenrevelManager.MachineId calls, in the forms it was compiled against. Win32_Processor has
// one instance, whose ProcessorId is this machine's id (/etc/machine-id).
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementClass
    {
        private string m_path;

        public ManagementClass(string path)
        {
            m_path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementBaseObject> objs = new List<ManagementBaseObject>();
            // Only Win32_Processor gets an instance, and its ProcessorId is read from
            // /etc/machine-id. Any other class gives an empty collection, where WMI would list
            // that class's instances.
            if (m_path == "Win32_Processor") {
                ManagementObject o = new ManagementObject();
                o.Properties.Add("ProcessorId", File.ReadAllText("/etc/machine-id").Trim());
                objs.Add(o);
            }
            return new ManagementObjectCollection(objs);
        }
    }

    public class ManagementObjectCollection
    {
        private List<ManagementBaseObject> m_objs;

        internal ManagementObjectCollection(List<ManagementBaseObject> objs)
        {
            m_objs = objs;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(m_objs.GetEnumerator());
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementBaseObject>.Enumerator m_e;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator e)
            {
                m_e = e;
            }

            public ManagementBaseObject Current
            {
                get { return m_e.Current; }
            }

            public bool MoveNext()
            {
                return m_e.MoveNext();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        private PropertyDataCollection m_properties = new PropertyDataCollection();

        public PropertyDataCollection Properties
        {
            get { return m_properties; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class PropertyDataCollection
    {
        private Dictionary<string, PropertyData> m_data = new Dictionary<string, PropertyData>();

        public PropertyData this[string name]
        {
            // A name that is not present throws KeyNotFoundException here, where System.Management
            // throws ManagementException.
            get { return m_data[name]; }
        }

        internal void Add(string name, object value)
        {
            m_data[name] = new PropertyData(value);
        }
    }

    public class PropertyData
    {
        private object m_value;

        internal PropertyData(object value)
        {
            m_value = value;
        }

        public object Value
        {
            get { return m_value; }
        }
    }
}
