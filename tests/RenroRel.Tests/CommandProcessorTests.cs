/*
 * Drives the command processor with commands that raise or lower a shared one-element counter, so
 * the counter shows each execute, undo and redo. The tests cover undo and redo order, the loss of
 * redo after a new execute, the undo limit and non-undoable commands.
 */
using RenroRel.MCommand;
using Xunit;

namespace RenroRel.Tests
{
	public class CommandProcessorTests
	{
		class CountCommand : CPCommand
		{
			public int[] counter;
			public bool undoable;
			public CountCommand( int[] c, bool u = true ) : base( 0 ) { counter = c; undoable = u; }
			public override bool CanUndo() { return undoable; }
			public override void Execute() { counter[0]++; }
			public override void Undo() { counter[0]--; }
		}

		[Fact]
		public void UndoRedoMoveCommandsAndKeepCount()
		{
			int[] c = new int[1];
			CommandProcessor cp = new CommandProcessor( 10 );
			cp.Execute( new CountCommand( c ) );
			cp.Execute( new CountCommand( c ) );
			cp.Undo();
			Assert.Equal( 1, c[0] );
			Assert.Equal( 1, cp.NumCommandsExecuted() );
			Assert.True( cp.CanRedo() );
			cp.Redo();
			Assert.Equal( 2, c[0] );
			Assert.Equal( 2, cp.NumCommandsExecuted() );
			cp.Undo();
			cp.Execute( new CountCommand( c ) );
			Assert.False( cp.CanRedo() );
		}

		[Fact]
		public void UndoLimitDropsOldestAndNonUndoableClearsHistory()
		{
			int[] c = new int[1];
			CommandProcessor cp = new CommandProcessor( 2 );
			for ( int i = 0; i < 3; i++ )
				cp.Execute( new CountCommand( c ) );
			cp.Undo();
			cp.Undo();
			cp.Undo();
			// With a limit of 2, only the last two of the three executes can be undone, so the
			// count falls from 3 to 1 and the third undo changes nothing.
			Assert.Equal( 1, c[0] );
			cp.Execute( new CountCommand( c ) );
			cp.Execute( new CountCommand( c, false ) );
			Assert.False( cp.CanUndo() );
		}
	}
}
