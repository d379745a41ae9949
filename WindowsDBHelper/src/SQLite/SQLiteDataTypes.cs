using System;

namespace SQLite
{
	/// <summary>
	/// Flags used when opening a database connection.
	/// </summary>
	[Flags]
	public enum SQLiteOpenFlags
	{
		/// <summary>
		/// Values follow the SQLite open flags; they are passed on unchanged when the connection
		/// opens.
		/// </summary>
		ReadOnly = 1, ReadWrite = 2, Create = 4,
		NoMutex = 0x8000, FullMutex = 0x10000,
		SharedCache = 0x20000, PrivateCache = 0x40000,
		/// <summary>
		/// The protection values are one multi-bit field, not separate bits, so only one of them
		/// should be set.
		/// </summary>
		ProtectionComplete = 0x00100000,
		ProtectionCompleteUnlessOpen = 0x00200000,
		ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
		ProtectionNone = 0x00400000
	}
	/// <summary>
	/// The table mapping to use.
	/// </summary>
	[Flags]
	public enum CreateFlags
	{
		None = 0,               // 0b0000
		ImplicitPK = 1,         // 0b0001
		ImplicitIndex = 2,      // 0b0010
		/// <summary>
		/// AllImplicit is ImplicitPK | ImplicitIndex.
		/// </summary>
		AllImplicit = 3,        // 0b0011
		AutoIncPK = 4,          // 0b0100
		FullTextSearch3 = 0x100,// 0b1_0000_0000
		FullTextSearch4 = 0x200 // 0b0010_0000_0000
	}
	/// <summary>
	/// The kind of change made to a table.
	/// </summary>
	public enum NotifyTableChangedAction
	{
		/// <summary>
		/// Insert starts at 0; the others follow in order.
		/// </summary>
		Insert = 0,
		Update,
		Delete
	}
}
