/*
 * Dialog that lets the user pick a connection type and edit its options, building the option rows
 * at run time from the public fields of the options class. The constructor builds rows for the
 * given media, then fills the type list and rebuilds them; each row's control is named after its
 * field so GetFieldsVal can find it again. Switching the type first saves the old type's edits
 * into its cached options object, then replaces _mediaBase with a new media built from the cache
 * of the chosen type. Pressing OK reads the controls into a fresh options object, wraps it in a
 * new media and exposes the result through the read-only properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using CounterExplorer.MainExplorer.ProjectDescription;
using CMediaOverIPOptions = CounterExplorer.MainExplorer.ProjectDescription.CMediaOverIP.CMediaOverIPOptions;
using CMediaSerialOptions = CounterExplorer.MainExplorer.ProjectDescription.CMediaSerial.CMediaSerialOptions;
using CounterExplorer.Utils;

namespace CounterExplorer.MainExplorer.Forms
{
    public partial class FMediaEditor : Form
    {
        /// <summary>
        /// Media being edited; replaced with a new object whenever the type changes or OK succeeds,
        /// so callers must read it back through MediaBase after the dialog closes.
        /// </summary>
        private CMediaBase _mediaBase;
        /// <summary>
        /// Per-type caches: each keeps the last options read for its type, so switching to the
        /// other type and back restores the earlier edits.
        /// </summary>
        private CMediaSerialOptions _serialOptions;
        /// <summary>
        /// May be null; a CMediaOverIP built from null has no OverIP options, so AddOverIPOptionsUI
        /// then starts the rows from default options.
        /// </summary>
        private CMediaOverIPOptions _overIPOptions;
        /// <summary>
        /// Stays false until the constructor is done, so the SelectedIndexChanged raised when
        /// GenProperties selects the initial type doesn't read options out of controls.
        /// </summary>
        private bool _IsInit = false;

        /// <summary>
        /// After OK, the options of the chosen type are the ones just read from the controls; the
        /// other type's options keep whatever was passed in or last saved by a type switch.
        /// </summary>
        public CMediaSerialOptions SerialOptions
        {
            get { return _serialOptions; }
        }

        public CMediaOverIPOptions OverIPOptions
        {
            get { return _overIPOptions; }
        }

        public CMediaBase MediaBase
        {
            get { return _mediaBase; }
        }

        /// <summary>
        /// Builds only the controls: _mediaBase stays null and the type list stays empty.
        /// </summary>
        public FMediaEditor()
        {
            InitializeComponent();
        }

        public FMediaEditor(CMediaBase mediaBase, CMediaSerialOptions serialOptions, CMediaOverIPOptions overIPOptions)
        {
            InitializeComponent();
            _mediaBase = mediaBase;
            _serialOptions = serialOptions;
            _overIPOptions = overIPOptions;

            // The type list is still empty here, so MediaTypeInit finds no selection and only
            // builds rows for _mediaBase.MediaType; if that throws, for instance on a null
            // mediaBase, the retry uses a plain CMediaBase.
            try
            {
                MediaTypeInit();

            }
            catch
            {
                _mediaBase = new CMediaBase();
                MediaTypeInit();
            }

            GenProperties();

            _IsInit = true;
        }

        /// <summary>
        /// Called once from the constructor: fills the type list with every EMediaType name and
        /// selects the current one, which raises SelectedIndexChanged while _IsInit is still false
        /// and with the same type, so nothing is rebuilt there; then clears the group box and
        /// builds the rows again, replacing those MediaTypeInit added.
        /// </summary>
        private void GenProperties()
        {
            cbMediaType.Items.AddRange(Enum.GetNames(typeof(EMediaType)));
            cbMediaType.SelectedItem = _mediaBase.MediaType.ToString();

            gbOptions.Controls.Clear();
            switch (_mediaBase.MediaType)
            {
                case EMediaType.Serial:
                    AddSerialOptionsUI();
                    break;
                case EMediaType.OverIP:
                    AddOverIPOptionsUI();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Ensures _mediaBase holds OverIP options, putting in fresh defaults if it held none or
        /// another type's, before the rows read their values from it; the first row goes at y = 25.
        /// </summary>
        private void AddOverIPOptionsUI()
        {
            var positionY = 25;
            if (!(_mediaBase.Options is CMediaOverIPOptions))
                _mediaBase.Init(EMediaType.OverIP, new CMediaOverIPOptions());

            var options = (CMediaOverIPOptions)_mediaBase.Options;
            var type = typeof(CMediaOverIPOptions);
            InsFields(type, positionY);
        }

        /// <summary>
        /// Adds one row per public field that has a DescriptionAttribute, reading each value from
        /// _mediaBase.Options; a field that also has EnumValuesDescriptionAttribute gets a combo
        /// box, any other a text box. Fields without a description get no control and so are never
        /// written back by GetFieldsVal, and properties such as PortN are not fields and are
        /// skipped.
        /// </summary>
        private void InsFields(Type type, int positionY)
        {
            var fields = type.GetFields();
            foreach (FieldInfo info in fields)
            {
                var comDescs = info.GetCustomAttributes(typeof(DescriptionAttribute), true);
                var desc = String.Empty;
                if (comDescs != null
                    && comDescs.Length > 0)
                {
                    desc = ((DescriptionAttribute)comDescs[0]).Description;
                    comDescs = info.GetCustomAttributes(typeof(EnumValuesDescriptionAttribute), true);
                    if (comDescs != null
                        && comDescs.Length > 0)
                    {
                        positionY = CPropertyUtilites.AddComboBox(gbOptions, info.Name, info.GetValue(_mediaBase.Options), desc, comDescs, positionY);
                    }
                    else { 
                        positionY = CPropertyUtilites.AddTextBox(gbOptions, info.Name, info.GetValue(_mediaBase.Options), desc, positionY);
                    }
                }
                
            }
            // Resizes around the rows. With the three OverIP fields y goes 25, 51, 77, 103, so the
            // box height becomes 108, its bottom 43 + 108 = 151, the buttons move to 159 and the
            // form height to 215.
            gbOptions.Height = positionY + 5;
            btnOk.Top = (gbOptions.Top + gbOptions.Height) + 8;
            btnCancel.Top = (gbOptions.Top + gbOptions.Height) + 8;

            this.Height = btnOk.Top + 56;
        }

        /// <summary>
        /// Serial counterpart of AddOverIPOptionsUI: missing or foreign options are replaced with
        /// defaults before the rows are built.
        /// </summary>
        private void AddSerialOptionsUI()
        {
            var positionY = 25;
            if (!(_mediaBase.Options is CMediaSerialOptions))
                _mediaBase.Init(EMediaType.Serial, new CMediaSerialOptions());

            var options = (CMediaSerialOptions)_mediaBase.Options;
            var type = typeof(CMediaSerialOptions);
            InsFields(type, positionY);
        }

        /// <summary>
        /// Rebuilds the connection from the controls. If that fails, the error is shown and the
        /// dialog stays open instead of closing with OK.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                // The combo text is one of the EMediaType names GenProperties added, so Enum.Parse
                // maps it straight back to the type.
                var type = (EMediaType) Enum.Parse(typeof (EMediaType), 
                    cbMediaType.SelectedItem.ToString());

                switch (type)
                {
                    case EMediaType.Serial:

                        // A new media object is built around the options read from the controls,
                        // so MediaBase returns a different instance from the one passed to the
                        // constructor.
                        _serialOptions = GetSerialOptions();
                        _mediaBase = new CMediaSerial(_serialOptions);


                        break;
                    case EMediaType.OverIP:

                        _overIPOptions = GetOverIPOptions();
                        _mediaBase = new CMediaOverIP(_overIPOptions);


                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                DialogResult = DialogResult.None;
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            
        }

        /// <summary>
        /// Starts from a new options object with the class's field defaults, then overwrites each
        /// field whose control exists.
        /// </summary>
        private CMediaOverIPOptions GetOverIPOptions()
        {
            var options = new CMediaOverIPOptions();
            var type = typeof(CMediaOverIPOptions);
            GetFieldsVal(type, options);
            return options;
        }

        /// <summary>
        /// Serial counterpart of GetOverIPOptions.
        /// </summary>
        private CMediaSerialOptions GetSerialOptions()
        {
            var options = new CMediaSerialOptions();
            var type = typeof(CMediaSerialOptions);
            GetFieldsVal(type, options);
            return options;
        }

        /// <summary>
        /// Writes control values back into mediaOptions by field name, relying on the "cb" and "tb"
        /// prefixes used by CPropertyUtilites.AddComboBox and AddTextBox. A combo row is matched by
        /// comparing its selected text with each attribute's Description and stores that
        /// attribute's Value; a text row stores the raw string, which fits string fields such as
        /// those of CMediaOverIPOptions. Fields whose control is missing keep their current value.
        /// </summary>
        private void GetFieldsVal(Type type, CMediaOptions mediaOptions)
        {
            var fields = type.GetFields();

            foreach (var info in fields)
            {
                var comDescs = info.GetCustomAttributes(typeof(EnumValuesDescriptionAttribute), true);

                if (comDescs != null
                    && comDescs.Length > 0)
                {
                    var comboBox = (ComboBox)(gbOptions.Controls["cb" + info.Name]);
                    if (comboBox != null)
                    {
                        foreach (var com in comDescs)
                        {
                            if (((EnumValuesDescriptionAttribute) com).Description.ToString() ==
                                comboBox.SelectedItem.ToString())
                            {
                                info.SetValue(mediaOptions ,((EnumValuesDescriptionAttribute) com).Value);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    var textBox = (TextBox)(gbOptions.Controls["tb" + info.Name]);
                    if (textBox != null)
                    {
                        info.SetValue(mediaOptions, (textBox.Text));
                    }
                }
            }
        }

        /// <summary>
        /// Replaces _mediaBase with a new media of the type selected in the list, built from that
        /// type's cached options, then rebuilds the rows. With no selection, or when parsing or
        /// constructing fails, the empty catch keeps the current _mediaBase and only its rows are
        /// rebuilt.
        /// </summary>
        private void MediaTypeInit()
        {
            var newMediaType = cbMediaType.SelectedItem;

            if (newMediaType != null)
            {
                try
                {
                    var type = (EMediaType)Enum.Parse(typeof(EMediaType),
                        newMediaType.ToString());

                    switch (type)
                    {
                        case EMediaType.Serial:

                            _mediaBase = new CMediaSerial(_serialOptions);

                            break;
                        case EMediaType.OverIP:

                            _mediaBase = new CMediaOverIP(_overIPOptions);

                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch
                {

                }
            }
            

            // Removing the old rows before adding new ones keeps the two types' controls from
            // piling up in the group box; Refresh repaints it at once.
            gbOptions.Controls.Clear();
            gbOptions.Refresh();

            switch (_mediaBase.MediaType)
            {
                case EMediaType.Serial:
                    AddSerialOptionsUI();
                    break;
                case EMediaType.OverIP:
                    AddOverIPOptionsUI();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

        }

        /// <summary>
        /// At this point _mediaBase still has the old type, so the old type's edits are saved into
        /// its cache before MediaTypeInit swaps in the new type. For example, going from OverIP to
        /// Serial stores the IP text boxes in _overIPOptions and then builds a CMediaSerial from
        /// _serialOptions.
        /// </summary>
        private void cbMediaType_SelectedIndexChanged(object sender, EventArgs e)
        {
            var mediaType = (EMediaType)Enum.Parse(typeof(EMediaType),
                cbMediaType.SelectedItem.ToString());

            if (_IsInit)
            {
                switch (_mediaBase.MediaType)
                {
                    case EMediaType.Serial:

                        _serialOptions = GetSerialOptions();

                        break;
                    case EMediaType.OverIP:

                        _overIPOptions = GetOverIPOptions();

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Reselecting the same type leaves the rows and their edits untouched.
            if (_mediaBase.MediaType != mediaType)
                MediaTypeInit();
        }
    }
}
