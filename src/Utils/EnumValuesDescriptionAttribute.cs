/*
 * Attaches one selectable choice to a field or property: its sort Order, the Description shown in
 * the options combo box and the Value stored when that description is picked. AllowMultiple lets
 * one field carry one attribute per choice.
 */
using System;

namespace CounterExplorer.Utils
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property,AllowMultiple = true, Inherited = false)]
    public sealed class EnumValuesDescriptionAttribute : Attribute
    {
        readonly int _order;
        readonly string _description;
        readonly object _value;

        public int Order
        {
            get { return _order; }
        }

        public string Description
        {
            get { return _description; }
        }

        public object Value
        {
            get { return _value; }
        }

        public EnumValuesDescriptionAttribute(int order, string description, object value)
        {
            _order = order;
            _description = description;
            _value = value;
        }
    }
}
