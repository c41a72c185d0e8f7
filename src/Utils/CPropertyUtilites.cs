/*
 * Static helpers that build labelled input rows in a container from reflected field metadata and
 * read DescriptionAttribute and EnumValuesDescriptionAttribute data. AddTextBox and AddComboBox
 * each add a label and an input named with the "lb", "tb" or "cb" prefix plus the field name, and
 * return the next row's y, 26 pixels lower; callers find the inputs again by those names. A text
 * box for a field named PortName also gets a ".." button that opens a dialog listing serial
 * devices from WMI and writes the chosen COM name into that text box. The remaining helpers map
 * enum values to and from their descriptions and list an object's bool members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Management;

namespace CounterExplorer.Utils
{
    public static class CPropertyUtilites
    {
        /// <summary>
        /// Returned by GetDescriptionAttribute when a type has no description; Unknown is returned
        /// when reading the attributes throws.
        /// </summary>
        private const string NotWrote = "Not wrote";

        private const string Unknown = "Unknown";

        /// <summary>
        /// Adds a label at the left and a drop-down list at the right edge of control, listing each
        /// attribute's Description sorted by its Order. The current value is shown by its
        /// description: the attribute whose Value has the same ToString text as value supplies the
        /// text to select.
        /// </summary>
        public static int AddComboBox(Control control, string name, object value, string description, object[] objects, int positionY)
        {

            Label label = new Label();
            label.Name = "lb" + name;
            label.AutoSize = true;
            label.Text = description; ;
            label.Top = positionY;
            label.Left = 9;
            control.Controls.Add(label);

            ComboBox comboBox = new ComboBox();
            comboBox.Name = "cb" + name;
            comboBox.Top = positionY;
            comboBox.Left = 9;
            comboBox.Width = 110;
			comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            string[] names = new string[objects.Length];
            int[] Orders = new int[objects.Length];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = ((EnumValuesDescriptionAttribute)objects[i]).Description;
                Orders[i] = ((EnumValuesDescriptionAttribute)objects[i]).Order;
                if (((EnumValuesDescriptionAttribute)objects[i]).Value.ToString() == value.ToString())
                    value = ((EnumValuesDescriptionAttribute)objects[i]).Description;
            }
            
            // Sorts names using Orders as keys; for attributes (2, "B", ...) and (1, "A", ...) the
            // list reads A, B.
            Array.Sort(Orders, names);
            comboBox.Items.AddRange(names);
            comboBox.SelectedItem = value;
            control.Controls.Add(comboBox);
            // Positioned from the container's width after adding: with a 311-pixel container the
            // combo box starts at 311 - 110 - 10 = 191.
            comboBox.Left = control.Width - comboBox.Width - 10;

            positionY = positionY + 26;

            return positionY;
        }

        /// <summary>
        /// Adds the ".." picker button at (positionX - 1, positionY - 1) and tags it with the
        /// field's value; it returns positionY unchanged because it shares the row of its text box.
        /// </summary>
        public static int AddComButton(Control control, string name, object value, string description, int positionY, int positionX) {
            Button button = new Button();
            button.Name = "bn" + name;
            button.Width = 30;
            button.Text = "..";
            button.Top = positionY -1;
            button.Left = positionX-1;
            control.Controls.Add(button);
            button.Click += new EventHandler(buttonComPorts_Click);
            button.Tag = value;
            return positionY;
        }

        /// <summary>
        /// Builds a modal dialog listing devices whose WMI Name contains "(COM", preselecting one
        /// by the button's Tag. On OK it extracts the COM name from the chosen caption and writes
        /// it to the "tbPortName" text box beside the button; Cancel, no selection or a caption
        /// without a COM name leaves the text box as it was.
        /// </summary>
        static void buttonComPorts_Click(object sender, EventArgs e) {
            Form form = new Form();
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.Name = "fmComList";
            form.Text = "Выбор СОМ порта";

            ComboBox comboPorts = new ComboBox();
            comboPorts.DropDownStyle = ComboBoxStyle.DropDownList;
            comboPorts.Name = "cbComPort";
            comboPorts.AutoSize = false;
            comboPorts.Height = 25;
            comboPorts.Width = 270;
            comboPorts.Top = 10;
            comboPorts.Left = 10;

            form.Width = 310;
            form.Height = 120;

            Button button = new Button();
            button.AutoSize = true;
            button.Top = 45;
            button.Left = 100;
            button.Text = "Ok";
            button.DialogResult = DialogResult.OK;
            form.Controls.Add(button);

            button = new Button();
            button.AutoSize = true;
            button.Top = 45;
            button.Left = 190;
            button.Text = "Cancel";
            button.DialogResult = DialogResult.Cancel;
            form.Controls.Add(button);

            string query = "SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'";
            string[] com = new string[250];
            List<CComDescription> comPorts = new List<CComDescription>();
            // Each matching Win32_PnPEntity contributes its Name, Caption and Description
            // properties.
            using (var searcher = new ManagementObjectSearcher(query))
            using (var found = searcher.Get())
            foreach (ManagementObject item in found)
            {
                comPorts.Add(
                    new CComDescription(item.ToString(),
                        item["Name"].ToString(),
                        item["Caption"].ToString(),
                        item["Description"].ToString()));
            }

            // Preselection is a substring test against the Tag, which holds the value given when
            // the row was built, not later typing; when several captions contain it, the last one
            // stays selected.
            for (int i = 0; i < comPorts.Count; i++)
            {
                comboPorts.Items.Add(comPorts[i].Caption);
                if(comPorts[i].Caption.IndexOf(((Button)sender).Tag.ToString())>=0)
                    comboPorts.SelectedIndex = i;
            }

            form.Controls.Add(comboPorts);

            if (form.ShowDialog() == DialogResult.OK)
            {
                ComboBox cbPorts = form.Controls["cbComPort"] as ComboBox;
                object selected = cbPorts != null ? cbPorts.SelectedItem : null;
                if (selected != null) {
                    // Takes the first "COM" followed by one or two digits, so a caption such as
                    // "Serial Port (COM12)" yields "COM12"; no match gives an empty string, which
                    // the next check skips.
                    string port = Regex.Match(selected.ToString(), @"COM[0-9][0-9]?").ToString();
                    if (!String.IsNullOrEmpty(port))
                    {
                        // The button and the text box share a parent because AddTextBox passes its
                        // own container to AddComButton.
                        Control parent = sender != null ? ((Control)sender).Parent : null;
                        if (parent != null)
                        {
                            TextBox tb = parent.Controls["tbPortName"] as TextBox;
                            if (tb != null)
                                tb.Text = port;
                        }
                    }
                }

            }
            form.Dispose();


            
        }

        /// <summary>
        /// Adds a label and an 80-pixel text box holding value.ToString(), right-aligned 10 pixels
        /// from the container's edge.
        /// </summary>
        public static int AddTextBox(Control control, string name, object value, string description, int positionY)
        {
            Label label = new Label();
            label.Name = "lb" + name;
            label.AutoSize = true;
            label.Text = description; ;
            label.Top = positionY;
            label.Left = 9;
            control.Controls.Add(label);

            TextBox textBox = new TextBox();
            textBox.Name = "tb" + name;
            textBox.Top = positionY;
            textBox.Left = 9;
            textBox.Width = 80;
            textBox.Text = value.ToString();
            control.Controls.Add(textBox);
            textBox.Left = control.Width - textBox.Width - 10;

            // The PortName row moves the text box 30 pixels further left to make room for the
            // picker button 2 pixels to its right. In a 311-pixel container the box starts at 191
            // and the button at 272, ending at 302.
            if (name == "PortName")
            {
                textBox.Left = control.Width - textBox.Width - 40;
                AddComButton(control, name, value, description, positionY, textBox.Left + textBox.Width + 2);
            }

            positionY = positionY + 26;

            return positionY;
        }

        /// <summary>
        /// Returns the first DescriptionAttribute text on the type, inherited ones included, "Not
        /// wrote" when there is none and "Unknown" if reading attributes throws.
        /// </summary>
        public static string GetDescriptionAttribute(Type type)
        {
            try
            {
                var attributes = type.GetCustomAttributes(typeof(DescriptionAttribute),
                    true);
                if (attributes.Length > 0)
                {
                    return ((DescriptionAttribute)attributes[0]).Description;
                }
                else
                {
                    return NotWrote;
                }
            }
            catch (Exception)
            {
                return Unknown;
            }


        }

        /// <summary>
        /// Collects the EnumValuesDescriptionAttribute instances on the type; returns null, not an
        /// empty list, when there are none or reading fails, so callers must check for null.
        /// </summary>
        public static List<EnumValuesDescriptionAttribute> GetEnumValuesDescriptionAttribute(Type type)
        {
            try
            {
                var attributes = type.GetCustomAttributes(typeof(EnumValuesDescriptionAttribute),
                    true);
                if (attributes.Length > 0)
                {
                    var list = new List<EnumValuesDescriptionAttribute>();
                    for (var i = 0; i < attributes.Length; i++)
                    {
                        list.Add((EnumValuesDescriptionAttribute)attributes[i]);
                    }
                    return list;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Description lookups for an enum type T through the DescriptionAttribute on its members.
        /// </summary>
        public class EnumUtils<T>
        {

            // GetDescription
            public static string GetDescription(T enumValue, string defDesc)
            {
                // The member is found by the name ToString gives, so a value with no member of its
                // own, such as a number outside the enum, finds no field and defDesc is returned.
                System.Reflection.FieldInfo FieldInfo = enumValue.GetType().GetField(enumValue.ToString());
                if (null != FieldInfo)
                {
                    object[] attribArray = FieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true);
                    if (null != attribArray && attribArray.Length > 0)
                        return ((DescriptionAttribute)attribArray[0]).Description;
                }
                return defDesc;
            }

            /// <summary>
            /// Lists the descriptions of all fields that have one, skipping the rest, in the order
            /// reflection returns the fields.
            /// </summary>
            public static string[] GetDescriptions()
            {
                List<string> description = new List<string>();
                foreach (System.Reflection.FieldInfo FieldInfo in typeof(T).GetFields())
                    if (null != FieldInfo)
                    {
                        object[] attribArray = FieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true);
                        if (null != attribArray && attribArray.Length > 0)
                            description.Add(((DescriptionAttribute)attribArray[0]).Description);
                    }
                return description.ToArray();
            }

            /// <summary>
            /// Gives an empty string when the value has no description.
            /// </summary>
            public static string GetDescription(T enumValue)
            {
                return GetDescription(enumValue, string.Empty);
            }

            // FromDescription
            public static T FromDescription(string description)
            {
                // Returns the first member whose description equals description exactly and
                // case-sensitively; GetValue(null) works because enum members are static fields.
                // With no match it returns default(T), which for an enum is its zero value.
                System.Type enumType = typeof(T);
                // Check all fields
                foreach (System.Reflection.FieldInfo FieldInfo in enumType.GetFields())
                {
                    // Only process fields with custom attribute
                    object[] attribArray = FieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true);
                    if (null != attribArray && attribArray.Length > 0)
                        foreach (DescriptionAttribute attrib in attribArray)
                            if (attrib.Description.Equals(description))
                                return (T)FieldInfo.GetValue(null);
                }
                return default(T);
            }
        }


        /// <summary>
        /// Lists every public property whose type is Boolean with its value, then every public
        /// field; returns null for a null argument.
        /// </summary>
        public static BoolPropertyInfo[] GetBoolProperties(object properties)
        {
            if (properties != null)
            {
                var boolList = new List<BoolPropertyInfo>();

                var pinfos = properties.GetType().GetProperties();

                foreach (var property in pinfos)
                {
                    if (property.PropertyType.Name == "Boolean")
                    {
                        var p = new BoolPropertyInfo();
                        p.Name = property.Name;
                        try
                        {
                            p.Value = (bool) property.GetValue(properties, null);
                        }
                        catch (InvalidCastException)
                        {
                            p.Value = false;
                        }

                        boolList.Add(p);
                    }
                }

                // Unlike properties, fields are not filtered by type: each one is listed, and one
                // holding a boxed non-bool value fails the unboxing cast and is reported as false.
                var finfos = properties.GetType().GetFields();

                foreach (var field in finfos)
                {
                    var p = new BoolPropertyInfo();
                    p.Name = field.Name;
                    try
                    {
                        p.Value = (bool)field.GetValue(properties);
                    }
                    catch (InvalidCastException)
                    {
                        p.Value = false;
                    }
                    boolList.Add(p);
                }


                return boolList.ToArray();
            }
            else return null;
        }

        /// <summary>
        /// Name and value of one member as returned by GetBoolProperties.
        /// </summary>
        public struct BoolPropertyInfo
        {
            public string Name;
            public bool Value;
        }


    }
}
