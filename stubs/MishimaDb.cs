// Stand-in for the MishimaDb store, which no registry serves: an in-memory database with only the
// members this library calls, plus GetRows.
using System.Collections.Immutable;
using MishimaWire;
using Velreza.Result;
using Velreza.Result.Errors;
using Row = System.Collections.Immutable.ImmutableArray<MishimaWire.MishimaCellValue>;

namespace MishimaWire
{
    /// <summary>
    /// Wire type of a field or cell.
    /// </summary>
    public enum MishimaWireType
    {
        Utf8String,
        DateTime
    }

    /// <summary>
    /// One typed cell of a row.
    /// </summary>
    public readonly record struct MishimaCellValue(MishimaWireType WireType, object Value)
    {
        /// <summary>
        /// Creates a UTF-8 string cell.
        /// </summary>
        public static MishimaCellValue Utf8String(string value)
        {
            return new MishimaCellValue(MishimaWireType.Utf8String, value);
        }

        /// <summary>
        /// Creates a date-time cell.
        /// </summary>
        public static MishimaCellValue DateTime(System.DateTime value)
        {
            return new MishimaCellValue(MishimaWireType.DateTime, value);
        }
    }
}

namespace MishimaDb
{
    /// <summary>
    /// Field flags; a <see cref="StrongPrimaryKey"/> field is unique within its container.
    /// </summary>
    [Flags]
    public enum MishimaFieldFlags
    {
        None = 0,
        StrongPrimaryKey = 1
    }

    /// <summary>
    /// One field of a row layout; the ordinal is its cell position.
    /// </summary>
    public sealed record MishimaFieldDescriptor(string Name, MishimaWireType WireType, MishimaFieldFlags Flags, ushort Ordinal);

    /// <summary>
    /// Secondary index of a type; the stand-in keeps none.
    /// </summary>
    public sealed record MishimaIndexDescriptor;

    /// <summary>
    /// Row layout of a container.
    /// </summary>
    public sealed record MishimaTypeDescriptor(
        string Name, int Version, ImmutableArray<MishimaFieldDescriptor> Fields, ImmutableArray<MishimaIndexDescriptor> Indexes, bool IsAbstract);

    /// <summary>
    /// In-memory store of containers keyed by logical type name, each with its layout and rows.
    /// </summary>
    public sealed class MishimaLiveDatabase
    {
        private readonly Dictionary<string, MishimaTypeDescriptor> _types = new();
        private readonly Dictionary<string, List<Row>> _rows = new();

        /// <summary>
        /// Registers a container with <paramref name="type"/> as its layout, leaving an existing one alone.
        /// </summary>
        public void EnsureType(string logicalTypeName, MishimaTypeDescriptor type)
        {
            if (this._types.TryAdd(logicalTypeName, type))
            {
                this._rows.Add(logicalTypeName, new List<Row>());
            }
        }

        /// <summary>
        /// Begins a transaction whose rows are applied on commit.
        /// </summary>
        public Result<MishimaWriteTransaction> TryBeginWriteTransaction()
        {
            return Result<MishimaWriteTransaction>.Success(new MishimaWriteTransaction(this));
        }

        /// <summary>
        /// The committed rows of a container, empty when there is none.
        /// </summary>
        public IReadOnlyList<Row> GetRows(string logicalTypeName)
        {
            return this._rows.TryGetValue(logicalTypeName, out List<Row>? rows) ? rows.ToArray() : Array.Empty<Row>();
        }

        internal static Result Fail(string message)
        {
            return Result.Error(new ExceptionError(new InvalidOperationException(message)));
        }

        internal Result Apply(List<(string Name, Row Cells)> rows)
        {
            // Every row is checked against the layout and the rows before it ahead of any write,
            // so a failed commit writes nothing.
            for (int i = 0; i < rows.Count; i++)
            {
                (string name, Row cells) = rows[i];
                if (!this._types.TryGetValue(name, out MishimaTypeDescriptor? type))
                {
                    return Fail($"Unknown container '{name}'.");
                }

                if (cells.Length != type.Fields.Length || type.Fields.Any(field => field.Ordinal >= cells.Length || cells[field.Ordinal].WireType != field.WireType))
                {
                    return Fail($"Row does not fit the layout of '{name}'.");
                }

                IEnumerable<Row> earlier = this._rows[name].Concat(rows.Take(i).Where(row => row.Name == name).Select(row => row.Cells));
                foreach (MishimaFieldDescriptor key in type.Fields.Where(field => field.Flags.HasFlag(MishimaFieldFlags.StrongPrimaryKey)))
                {
                    if (earlier.Any(row => row[key.Ordinal] == cells[key.Ordinal]))
                    {
                        return Fail($"Duplicate {key.Name} in '{name}'.");
                    }
                }
            }

            foreach ((string name, Row cells) in rows)
            {
                this._rows[name].Add(cells);
            }

            return Result.Success();
        }
    }

    /// <summary>
    /// Buffers rows until <see cref="Commit"/>; disposing without a commit drops them.
    /// </summary>
    public sealed class MishimaWriteTransaction : IDisposable
    {
        private readonly MishimaLiveDatabase _database;
        private readonly List<(string Name, Row Cells)> _rows = new();
        private bool _finished;

        internal MishimaWriteTransaction(MishimaLiveDatabase database)
        {
            this._database = database;
        }

        /// <summary>
        /// Buffers a row for the container named <paramref name="logicalTypeName"/>.
        /// </summary>
        public Result TryInsertRow(string logicalTypeName, Row cells)
        {
            if (this._finished)
            {
                return MishimaLiveDatabase.Fail("The transaction is already committed or disposed.");
            }

            this._rows.Add((logicalTypeName, cells));
            return Result.Success();
        }

        /// <summary>
        /// Applies the buffered rows and ends the transaction.
        /// </summary>
        public Result Commit()
        {
            if (this._finished)
            {
                return MishimaLiveDatabase.Fail("The transaction is already committed or disposed.");
            }

            this._finished = true;
            return this._database.Apply(this._rows);
        }

        /// <summary>
        /// Ends the transaction; rows not committed are dropped.
        /// </summary>
        public void Dispose()
        {
            this._finished = true;
        }
    }
}
