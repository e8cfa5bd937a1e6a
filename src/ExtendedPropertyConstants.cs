/*
 * Holds shared string names, each equal to its own identifier, for original-column and
 * primary-key-table entries, with the alias entries grouped in the nested class.
 */
namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for ExtendedPropertyConstants.
	/// </summary>
	public sealed class ExtendedPropertyConstants
	{
		public sealed class ColumnAliasInformationConstants
		{
			public const string SingleTableName = "SingleTableName";
			public const string AliasColumn = "AliasColumn";
			public const string OriginalColumn = "OriginalColumn";
			public const string OriginalTable = "OriginalTable";
		}

		public const string OriginalColumnName = "OriginalColumnName";

		public const string PrimaryKeyTable = "PrimaryKeyTable";
	}
}
