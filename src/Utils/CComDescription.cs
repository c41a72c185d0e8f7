/*
 * Carries the WMI path text and the Name, Caption and Description of one device found by the COM
 * port picker in CPropertyUtilites, which lists the Caption.
 */
using System;
using System.Management;

namespace CounterExplorer.Utils
{
    public class CComDescription
    {
        
        public CComDescription(string fullName, string name, string caption, string description)
        {
            FullName = fullName;
            Name = name;
            Caption = caption;
            Description = description;
        }

        public String Description { get; set; }
        public String Caption { get; set; }
        public String FullName { get; set; }
        public String Name { get; set; }
    }
}
