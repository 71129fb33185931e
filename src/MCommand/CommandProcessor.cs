/*
 * Runs commands and keeps undo and redo histories. Execute runs a command and appends it to the
 * bounded undo list if it can be undone, otherwise it clears that list; either way it empties the
 * redo list. Undo and Redo move the newest command between the two lists, calling its Undo or
 * Execute. Exceptions thrown by a command are logged and shown rather than reaching the caller. A
 * counter tracks net executed commands, and an optional callback fires after each of these
 * operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RenroRel.MCommand
{
    public class CommandProcessor
  {
    /// <summary>
    /// Oldest command first, newest last; Undo and Redo take from the end.
    /// </summary>
    private LinkedList<CPCommand> oUndoCommands = new LinkedList<CPCommand>();
    private LinkedList<CPCommand> oRedoCommands = new LinkedList<CPCommand>();
    private int iUndoLimit;
    /// <summary>
    /// Rises on Execute and Redo and falls on Undo, so it reflects net changes.
    /// </summary>
    private int iNumCommandsExecuted;

    private Mutex hExecuteMutex;
    private string mutexName;

    public delegate void ExecuteNotifyType();
    private ExecuteNotifyType ExecuteNotify;
    public void AddToUndoList(CPCommand pCommand)
    {
      oUndoCommands.AddLast(pCommand);
      // With a limit of 3, adding a fourth command drops the oldest. A limit of 0 removes each
      // command as soon as it is added.
      if (oUndoCommands.Count > iUndoLimit)
      {
        oUndoCommands.RemoveFirst();
      }
    }

    public void AddToRedoList(CPCommand pCommand)
    {
      oRedoCommands.AddLast(pCommand);
    }

    public virtual void ExecuteCommand(CPCommand pCommand)
    {
      try
      {
        pCommand.Execute();
      }
      catch (Exception e)
      {
        HandleException(pCommand, e);
      }
    }

    public virtual void UndoCommand(CPCommand pCommand)
    {
      try
      {
        pCommand.Undo();
      }
      catch (Exception e)
      {
        HandleException(pCommand, e);
      }
    }

    public void HandleException(CPCommand pCommand, Exception e)
    {
      // Appends to mmlog.txt in the user's application data folder, then blocks on a modal error
      // box.
      String sLogFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "mmlog.txt");
      System.IO.StreamWriter file = new System.IO.StreamWriter(sLogFile, true);
      file.WriteLine("CommandProcessor.ExecuteCommand for " + pCommand.GetCommandName());
      file.WriteLine(e.ToString());
      file.WriteLine("\n");
      file.Close();
      System.Windows.MessageBox.Show("Exception occurred - please send " + sLogFile + " to help@support.example", "Note Studio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }

    public CommandProcessor(int iPUndoLimit, String sNameOfExecuteMutex = null)
    {
      mutexName = sNameOfExecuteMutex;
      hExecuteMutex = new Mutex();
      iUndoLimit = iPUndoLimit;
      iNumCommandsExecuted = 0;
    }

    public bool CanUndo()
    {
      return oUndoCommands.Count > 0;
    }

    public string GetUndoName()
    {
      return "blank";
    }

    public bool CanRedo()
    {
      return oRedoCommands.Count > 0;
    }

    public string GetRedoName()
    {
      return "blank";
    }

    public void Undo()
    {
      if (oUndoCommands.Count <= 0)
      {
        return;
      }
      // The command moves to the redo list even if its Undo throws, because the exception is
      // handled inside UndoCommand.
      CPCommand pCommand = oUndoCommands.Last.Value;
      oUndoCommands.RemoveLast();
      UndoCommand(pCommand);
      AddToRedoList(pCommand);
      iNumCommandsExecuted--;
      if (ExecuteNotify != null)
      {
        ExecuteNotify();
      }
    }

    public void Redo()
    {
      if (oRedoCommands.Count <= 0)
      {
        return;
      }
      CPCommand pCommand = oRedoCommands.Last.Value;
      oRedoCommands.RemoveLast();
      ExecuteCommand(pCommand);
      AddToUndoList(pCommand);
      iNumCommandsExecuted++;
      if (ExecuteNotify != null)
      {
        ExecuteNotify();
      }
    }

    public void Execute(CPCommand pCommand)
    {
      ExecuteCommand(pCommand);
      if (pCommand.CanUndo())
      {
        AddToUndoList(pCommand);
      }
      else
      {
        // A command that cannot be undone ends the undo history, so Undo cannot step back across
        // it.
        while (oUndoCommands.First != null)
        {
          oUndoCommands.RemoveFirst();
        }
      }
      while (oRedoCommands.First != null)
      {
        oRedoCommands.RemoveFirst();
      }
      iNumCommandsExecuted++;
      if (ExecuteNotify != null)
      {
        ExecuteNotify();
      }
    }

    public int NumCommandsExecuted()
    {
      return iNumCommandsExecuted;
    }
  }

  /// <summary>
  /// Base command: by default it cannot be undone, and Execute and Undo do nothing, so subclasses
  /// override what they need. iType is a tag chosen by the caller.
  /// </summary>
  public class CPCommand
  {
    public int iType;
    public CPCommand(int iPType)
    {
      iType = iPType;
    }

    public int GetCommandType()
    {
      return iType;
    }

    public virtual bool CanUndo()
    {
      return false;
    }

    public virtual String GetCommandName()
    {
      return "UnNamed";
    }

    public virtual void Execute() { }
    public virtual void Undo() { }
  }
}
