/*
 * Plain holder of five name strings, each initialised to empty so that none of them starts out
 * null.
 */
namespace quateNia.Database
{
    public class FieldsRelationships
    {
        #region fields_members
        public string m_userfield = "";
        public string m_foreignKeyField = "";
        public string m_table = "";
        public string m_field = "";
        public string m_keyField = "";
        #endregion
    }
}
