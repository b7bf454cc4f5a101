/*
 * Defines the enums that classify instruments, unit parsing, soft-key parameters and channel
 * numbers, plus the soft-key and menu types that GenericInstrument holds. A SubMenu forms a tree:
 * it owns child SubMenus and SoftKeys, and Children exposes both through the ISettingsItem
 * interface that each implements. SoftKey turns its Examples text into a list of Example objects
 * when the text is assigned. The internal UnEscapeStrings methods let the owning profile
 * XML-unescape text across the whole tree once it is filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Instrument
{
    public enum InstrumentType
    {
        /// <summary>
        /// None is the zero value and the type a new GenericInstrument starts with.
        /// </summary>
        None,
        Simulation,
        DcPsu,
        SignalGenerator,
        PulseGen,
        ArbGen,
        MultiMeter,
        ElectronicLoad,
        LCRMeter,
        FrequencyCounter,
        // Instrument families that the program tells apart.
        STATUS,
        GENERIC,
        QPX,
        QL,
        OPX,
        PLPP,
        PPM,
        PPX,
        KEL,
        Handheld,
        DCEL,
        ACEL,
        TGen,
        QPM,
        PSWIN,
        TGIN
    }

    public enum GetUnitsType
    {
        /// <summary>
        /// None is the zero value and the GenericInstrument default.
        /// </summary>
        None,
        SplitBefore,
        SplitAfter,
        After
    }

    public enum SoftKeyParameterType
    {
        /// <summary>
        /// SoftKey never assigns parameterType, so a new soft key reports None.
        /// </summary>
        None,
        Number,
        String,
        List
    }

    public enum ChannelNumber
    {
        /// <summary>
        /// Channel1 is set to 1 and the rest follow implicitly, so each value equals its channel
        /// number; for example, (int)ChannelNumber.Channel3 is 3.
        /// </summary>
        None = 0,
        Channel1 = 1,
        Channel2,
        Channel3,
        Channel4
    }

    public class SoftKey : ISettingsItem
    {
        #region Private Variables

        private string label;
        private string command;
        private string unitsLabel;
        private string description;
        private string examples;
        private string param;
        private int numParams;
        private bool sendChannel;
        private double value;
        private bool query;
        private bool canExecute;
        private bool set;
        private bool queryMode;
        private List<string> options;
        private List<string> units;
        private SoftKeyParameterType parameterType;
        private List<Example> exampleList;

        #endregion

        /// <summary>
        /// Only the label and units label get defaults, "-" and a single space. Every other
        /// reference, including options, units and the example list, stays null until assigned.
        /// </summary>
        public SoftKey()
        {
            label = "-";
            unitsLabel = " ";
        }

        public string Label { get => label; set => label = value; }
        public string Command { get => command; set => command = value; }
        public string Param { get => param; set => param = value; }
        public string Description { get => description; set => description = value; }
        /// <summary>
        /// Each assignment rebuilds the example list from scratch. The text is XML-unescaped, then
        /// the two-character sequences backslash-n and backslash-t become a real newline and tab,
        /// and the result is split into lines. For example, CMD 5\tSet to 5\nCMD? with literal
        /// backslashes yields two entries: Command "CMD 5" with Description "Set to 5", and Command
        /// "CMD?" with no description.
        /// </summary>
        public string Examples
        {
            get => examples;
            set
            {
                examples = value;
                exampleList = new List<Example>();
                // Assigning null or an empty string skips parsing and leaves an empty list.
                if(!string.IsNullOrEmpty(examples))
                {
                    string[] lines = Utility.StringHelpers.XmlUnEscape(value).Replace("\\n", "\n").Replace("\\t", "\t").Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        Example ex = new Example();
                        // The line is split at every tab, but only the first two pieces are kept
                        // as command and description, so text after a second tab is dropped.
                        if(lines[i].Contains('\t'))
                        {
                            string[] parts = lines[i].Split('\t');
                            ex.Command = parts[0];
                            ex.Description = parts[1];
                        }
                        else
                        {
                            ex.Command = lines[i];
                        }
                        exampleList.Add(ex);
                    }
                }
            }
        }
        /// <summary>
        /// The example list has no setter and is excluded from XML serialization. It is null until
        /// Examples is first assigned and is replaced on each later assignment.
        /// </summary>
        [XmlIgnore]
        public List<Example> ExampleList { get => exampleList; }
        public bool SendChannel { get => sendChannel; set => sendChannel = value; }
        public bool Query { get => query; set => query = value; }
        public bool CanExecute { get => canExecute; set => canExecute = value; }
        public bool QueryMode { get => queryMode; set => queryMode = value; }
        public bool Set { get => set; set => set = value; }
        /// <summary>
        /// Inside the setter, value is the implicit parameter, so this.value is needed to reach the
        /// field. The getter has no parameter and returns the field.
        /// </summary>
        public double Value { get => value; set => this.value = value; }
        public int NumParams { get => numParams; set => numParams = value; }
        public string UnitsLabel { get => unitsLabel; set => unitsLabel = value; }

        public List<string> Options
        {
            get => options;
            set => options = value;
        }

        public List<string> Units
        {
            get => units;
            set => units = value;
        }

        public SoftKeyParameterType ParameterType
        {
            get => parameterType;
            set => parameterType = value;
        }
        /// <summary>
        /// Examples is not touched here because its setter already unescapes while parsing. Each
        /// string is checked for null first, and Options and Units are rewritten element by element
        /// in place.
        /// </summary>
        internal void UnEscapeStrings()
        {
            if (Label != null)
            {
                Label = Utility.StringHelpers.XmlUnEscape(Label);
            }
            if (Command != null)
            {
                Command = Utility.StringHelpers.XmlUnEscape(Command);
            }
            if (Description != null)
            {
                Description = Utility.StringHelpers.XmlUnEscape(Description);
            }
            if (Param != null)
            {
                Param = Utility.StringHelpers.XmlUnEscape(Param);
            }
            if (UnitsLabel != null)
            {
                UnitsLabel = Utility.StringHelpers.XmlUnEscape(UnitsLabel);
            }
            if (Options != null && Options.Count > 0)
            {
                for (int i = 0; i < Options.Count; i++)
                {
                    Options[i] = Utility.StringHelpers.XmlUnEscape(Options[i]);
                }
            }
            if (Units != null && Units.Count > 0)
            {
                for (int i = 0; i < Units.Count; i++)
                {
                    Units[i] = Utility.StringHelpers.XmlUnEscape(Units[i]);
                }
            }
        }
    }

    public class Example
    {
        public string Command
        {
            get;
            set;
        }
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Unescapes both texts in place and skips whichever one is null.
        /// </summary>
        internal void UnEscapeStrings()
        {
            if(Command != null)
            {
                Command = Utility.StringHelpers.XmlUnEscape(Command);
            }
            if (Description != null)
            {
                Description = Utility.StringHelpers.XmlUnEscape(Description);
            }
        }
    }

    public class SubMenu : ISettingsItem
    {
        #region Private Variables

        private string label;
        private List<SubMenu> subMenu;
        private List<SoftKey> otherSettings;

        #endregion

        /// <summary>
        /// Both lists start empty rather than null, so Children can be enumerated on a new
        /// instance.
        /// </summary>
        public SubMenu()
        {
            label = "-";
            subMenu = new List<SubMenu>();
            otherSettings = new List<SoftKey>();
        }
        public string Label { get => label; set => label = value; }
        public List<SubMenu> Menu { get => subMenu; set => subMenu = value; }
        public List<SoftKey> OtherSettings { get => otherSettings; set => otherSettings = value; }

        /// <summary>
        /// Yields the sub-menus first, then the soft keys, as ISettingsItem values. Concat is
        /// deferred, so the contents of the lists are read only when the sequence is enumerated.
        /// </summary>
        public IEnumerable<ISettingsItem> Children { get => subMenu.Concat<ISettingsItem>(otherSettings); }
        /// <summary>
        /// Unescapes the label, then recurses depth-first through the nested sub-menus, then
        /// handles this node's soft keys, so one call covers the whole subtree below this node.
        /// </summary>
        internal void UnEscapeStrings()
        {
            Label = Utility.StringHelpers.XmlUnEscape(Label);
            if(Menu != null && Menu.Count > 0)
            {
                for (int i = 0; i < Menu.Count; i++)
                {
                    Menu[i].UnEscapeStrings();
                }
            }
            if (OtherSettings != null && OtherSettings.Count > 0)
            {
                for (int i = 0; i < OtherSettings.Count; i++)
                {
                    OtherSettings[i].UnEscapeStrings();
                }
            }
        }
    }
}
