/*
 * Plain mutable holder of one field's names, type, value and a flag, with the strings starting
 * empty, m_type and m_value null, and m_fieldDirty false.
 */
using System;

namespace quateNia.Database
{
    public class FieldValue
    {
        #region public_members
        public string m_userfield = "";
        public String m_owner = "";
        public String m_table = "";
        public String m_field = "";
        public System.Type m_type;
        public bool m_fieldDirty;
        public System.Object m_value;
        #endregion
    }
}
