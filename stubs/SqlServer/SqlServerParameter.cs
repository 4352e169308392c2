// Stands in for Microsoft SQL Server so the reports run without one: a command parameter and the command's parameter list.
using System;
using System.Collections;
using System.Data;

namespace SqlServer
{
    internal class SqlServerParameter : IDbDataParameter
    {
        private DbType? mDbType;

        /// <summary>The type set, else the one the value implies (as SqlParameter infers it).</summary>
        public DbType DbType
        {
            get { return this.mDbType ?? SqlTypes.DbTypeOf(this.Value); }
            set { this.mDbType = value; }
        }

        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public bool IsNullable
        {
            // This is always true and cannot be set here, while SqlParameter.IsNullable can be set
            // and starts as false.
            get { return true; }
        }

        public string ParameterName { get; set; }

        public string SourceColumn { get; set; }

        public DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public object Value { get; set; }

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public int Size { get; set; }

        public override string ToString()
        {
            return this.ParameterName;
        }
    }

    internal class SqlServerParameterCollection : ArrayList, IDataParameterCollection
    {
        public object this[string pParameterName]
        {
            get
            {
                int index = this.IndexOf(pParameterName);
                if (index < 0) throw new IndexOutOfRangeException("No parameter named " + pParameterName + ".");
                return this[index];
            }
            set
            {
                int index = this.IndexOf(pParameterName);
                // Setting a name that is not in the list adds the value here, while
                // SqlParameterCollection throws IndexOutOfRangeException instead.
                if (index < 0) this.Add(value);
                else this[index] = value;
            }
        }

        public override int Add(object pValue)
        {
            if (!(pValue is IDataParameter)) throw new InvalidCastException("Only IDataParameter objects can be added to the parameters.");
            return base.Add(pValue);
        }

        public bool Contains(string pParameterName)
        {
            return this.IndexOf(pParameterName) >= 0;
        }

        public int IndexOf(string pParameterName)
        {
            string name = pParameterName.StartsWith("@", StringComparison.Ordinal) ? pParameterName : "@" + pParameterName;
            for (int i = 0; i < this.Count; i++)
            {
                if (string.Equals(Variables.NameOf((IDataParameter)this[i]), name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public void RemoveAt(string pParameterName)
        {
            int index = this.IndexOf(pParameterName);
            if (index >= 0) this.RemoveAt(index);
        }
    }
}
