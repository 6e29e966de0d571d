using System;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Implements a data store provider connection settings.
    /// </summary>
    public class ConnectionSettings : IEquatable<ConnectionSettings>
    {
        /// <summary>
        /// Initializes a new instance of the ConnectionSettings class with the given connection settings.
        /// </summary>
        /// <param name="connectionString">The connection string from the connection settings.</param>
        /// <param name="database">The name of the database from the connection settings.</param>
        public ConnectionSettings(string connectionString, string database)
        {
            ConnectionString = connectionString;
            Database = database;
        }

        /// <summary>
        /// Gets the connection string from the connection settings.
        /// </summary>
        public string ConnectionString { get; }

        /// <summary>
        /// Gets the name of the database from the connection settings.
        /// </summary>
        public string Database { get; }

        /// <summary>
        /// Compares this ConnectionSettings instance to the given ConnectionSettings instnace for equality.
        /// </summary>
        /// <param name="other">The other instance for comparison.</param>
        /// <returns>True if the given object is equal to this ConnectionSettings instance; Otherwise, false.</returns>
        public bool Equals(ConnectionSettings other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Both fields compare ordinally and case-sensitively, so two strings differing only in
            // case are different settings.
            return string.Equals(ConnectionString, other.ConnectionString, StringComparison.Ordinal)
                   && string.Equals(Database, other.Database, StringComparison.Ordinal);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type check keeps a derived instance from equalling a base instance,
            // preserving symmetry.
            return obj.GetType() == GetType() && Equals((ConnectionSettings)obj);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by the prime 397 before the XOR keeps swapped values apart;
                // unchecked lets the product wrap instead of throwing.
                return ((ConnectionString != null ? ConnectionString.GetHashCode() : 0) * 397) ^
                    (Database != null ? Database.GetHashCode() : 0);
            }
        }

        /// <inheritdoc/>
        public static bool operator ==(ConnectionSettings left, ConnectionSettings right)
        {
            // Calls object.Equals, which handles nulls and then reaches the override above, so two
            // nulls compare equal.
            return Equals(left, right);
        }

        /// <inheritdoc/>
        public static bool operator !=(ConnectionSettings left, ConnectionSettings right)
        {
            return !Equals(left, right);
        }
    }
}
