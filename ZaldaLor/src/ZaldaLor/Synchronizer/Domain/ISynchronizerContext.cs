/*
 * The base data context: SaveChanges returns an int, and the context is disposable.
 */
using System;

namespace ZaldaLor.Synchronizer.Domain
{
	public interface ISynchronizerContext : IDisposable
	{
		int SaveChanges();
	}
}
