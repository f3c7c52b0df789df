// Stand-in for the product's web framework (WAF), a host program to be had nowhere: the form record
// (dbRecord), the search (dbFind), their fields, actions and the user's profile. They only hold what
// the business rules set and read; the host (here the example program) fills them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace WAFdbComponents
{
    [Flags]
    public enum FieldOptions
    {
        Visible = 1,
        ReadOnly = 2,
        SearchDisable = 4,
        hide = 8,
        nodb = 16,
        show_graywhenrecordlocked = 32,
        show_highlighted = 64
    }

    [Flags]
    public enum ActionOptions
    {
        Disabled = 1,
        Hidden = 2
    }

    [Flags]
    public enum SearchOptions
    {
        FetchDisable = 1,
        ResultNavigateDisable = 2
    }

    public enum FieldTypeEnum
    {
        Text,
        Date,
        file
    }

    /// <summary>
    /// The signed-in user's values (ROLE_NAME, LOGIN, OFFICE, ...) and language.
    /// </summary>
    public class srvProfile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string this[string key]
        {
            get { string value; return values.TryGetValue(key, out value) ? value : null; }
            set { values[key] = value; }
        }

        public string Language { get; set; }
    }

    /// <summary>
    /// Items looked up by name, ignoring case; an unknown name gives null.
    /// </summary>
    public class NamedCollection<T> : IEnumerable<T> where T : class
    {
        private readonly List<T> items = new List<T>();
        private readonly Func<T, string> nameOf;

        public NamedCollection(Func<T, string> nameOf)
        {
            this.nameOf = nameOf;
        }

        /// <summary>
        /// A plain loop: under Mono a lambda here crashes the runtime once a second application
        /// domain has looked an item up.
        /// </summary>
        public T this[string name]
        {
            get
            {
                foreach (var item in items)
                {
                    if (string.Equals(nameOf(item), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
                return null;
            }
        }

        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public T Add(T item)
        {
            items.Add(item);
            return item;
        }

        public void Remove(string name)
        {
            items.Remove(this[name]);
        }

        public void Remove(T item)
        {
            items.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FieldCollection : NamedCollection<Field>
    {
        public FieldCollection() : base(f => f.Name)
        {
        }

        public Field Add(string name)
        {
            return this[name] ?? Add(new Field(name));
        }
    }

    public class ActionCollection : NamedCollection<Action>
    {
        public ActionCollection() : base(a => a.Name)
        {
        }

        public Action Add(string name)
        {
            return Add(new Action { Name = name });
        }
    }

    public class LinkedRecordCollection : NamedCollection<dbRecord>
    {
        public LinkedRecordCollection() : base(r => r.FormName)
        {
        }
    }

    public class Field
    {
        private FieldOptions options = FieldOptions.Visible;
        private readonly List<string> searchValues = new List<string>();
        private string displayValue;

        public Field(string name)
        {
            Name = name;
            DBColumnName = name;
            Value = string.Empty;
            OriginalValue = string.Empty;
        }

        public string Name { get; private set; }
        public string Value { get; set; }
        public string OriginalValue { get; set; }

        /// <summary>
        /// The text shown for the value; the value itself unless the host set another.
        /// </summary>
        public string DisplayValue
        {
            get { return displayValue ?? Value; }
            set { displayValue = value; }
        }

        public string ErrorText { get; set; }
        public string RequiredErrorText { get; set; }
        public string DBColumnName { get; set; }
        public string FK_AdditionalWhereClause { get; set; }
        public string FK_ChoiceURL { get; set; }
        public string FK_PrimaryValueColName { get; set; }
        public string ValidValues { get; set; }
        public string FileSavePath { get; set; }
        public FieldTypeEnum FieldType { get; set; }

        public bool IsModified()
        {
            return Value != OriginalValue;
        }

        public bool get_OptionSet(FieldOptions option)
        {
            return (options & option) == option;
        }

        public void set_OptionSet(FieldOptions option, bool value)
        {
            options = value ? options | option : options & ~option;
        }

        public void setOptionSet(FieldOptions option, bool value)
        {
            set_OptionSet(option, value);
        }

        public void set_SearchValue(int index, string value)
        {
            while (searchValues.Count <= index)
            {
                searchValues.Add(string.Empty);
            }
            searchValues[index] = value;
        }

        public IEnumerable<string> GetSearchValues()
        {
            return searchValues;
        }
    }

    public class Action
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string SearchName { get; set; }
        public ActionOptions Options { get; set; }

        public void setOptionSet(ActionOptions option, bool value)
        {
            Options = value ? Options | option : Options & ~option;
        }
    }

    /// <summary>
    /// One search: its filter fields, the SQL parts the rules add and the result settings.
    /// </summary>
    public class dbFind
    {
        private SearchOptions options;

        public dbFind()
        {
            Profile = new srvProfile();
            Fields = new FieldCollection();
            Actions = new ActionCollection();
            TabActions = new ActionCollection();
        }

        public srvProfile Profile { get; set; }
        public FieldCollection Fields { get; private set; }
        public ActionCollection Actions { get; private set; }
        public ActionCollection TabActions { get; private set; }

        public Field this[string fieldName]
        {
            get { return Fields[fieldName]; }
        }

        public string AdditionalWhereClause { get; set; }
        public string AlternateJoin { get; set; }
        public string ConnectionString { get; set; }
        public string ErrorText { get; set; }
        public string Instruction { get; set; }
        public string PreparationSql { get; set; }
        public string ResubmitSearchURL { get; set; }
        public string ResultEmptyMessage { get; set; }
        public string ResultNavigateFormName { get; set; }
        public string ResultNavigateURL { get; set; }
        public string ResultTitle { get; set; }
        public string SearchDescriptionHTML { get; set; }
        public string SearchName { get; set; }
        public string TableName { get; set; }
        public bool ExpandableFilters { get; set; }
        public bool ExpandableFiltersExpanded { get; set; }
        public bool KeepPreviousXsrf { get; set; }
        public int FetchSize { get; set; }

        public bool get_OptionSet(SearchOptions option)
        {
            return (options & option) == option;
        }

        public void set_OptionSet(SearchOptions option, bool value)
        {
            options = value ? options | option : options & ~option;
        }
    }

    /// <summary>
    /// One form record: its fields, linked tables and actions.
    /// </summary>
    public class dbRecord
    {
        public dbRecord()
        {
            Profile = new srvProfile();
            Fields = new FieldCollection();
            LinkedRecords = new LinkedRecordCollection();
            Actions = new ActionCollection();
            RowActions = new ActionCollection();
        }

        public srvProfile Profile { get; set; }
        public FieldCollection Fields { get; private set; }
        public LinkedRecordCollection LinkedRecords { get; private set; }
        public ActionCollection Actions { get; private set; }
        public ActionCollection RowActions { get; private set; }

        public string TableName { get; set; }
        public string ConnectionString { get; set; }
        public string ErrorText { get; set; }
        public string Instruction { get; set; }
        public string PrimaryKeyValue { get; set; }
        public string ForeignKeyValue { get; set; }
        public string ForeignKeyColumn { get; set; }
        public string WhereClause { get; set; }
        public string Title { get; set; }
        public string FormName { get; set; }
        public string TableNavigateColName { get; set; }
        public bool KeepPreviousXsrf { get; set; }

        /// <summary>
        /// Starts a record of the table; the stand-in has no table definitions, so fields are
        /// added by name.
        /// </summary>
        public void Build(string tableName)
        {
            TableName = tableName;
        }
    }
}
