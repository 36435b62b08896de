/*
 * Implements IProgress for the helper process by writing progress into the StatusData object that
 * Slave.GenerateHDR sends. Each update locks on this instance, the same lock the sender takes, so
 * a send never sees a half-written status. Show blocks and polls until Close is called, then
 * returns the result passed to Close. Hide and Dispose do nothing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace WELLEVIK
{
  class SlaveProgress : IProgress
  {
    delegate void HideHandler();
    delegate void SetAllValuesHandler(string label, int maxValue, int value);
    delegate void InitHandler(string label, int max);
    delegate void SetValueHandler(int value);
    delegate void IncreaseHandler();
    delegate void CloseHandler(bool result);

    StatusData _Status;
    public SlaveProgress(StatusData status)
    {
      _Status = status;
    }

    bool Result;
    /// <summary>
    /// Volatile so that Show's polling loop sees the write Close makes on another thread.
    /// </summary>
    volatile bool _Close;

    public event EventHandler Cancel;

    #region IProgress Members

    public void Init(string label, int max)
    {
      lock (this)
      {
        _Status.Operation = label;
        _Status.MaxValue = max;
        _Status.Value = 0;
      }
    }

    public void SetValue(int value)
    {
      lock (this)
      {
        _Status.Value = value;
      }
    }

    public void SetValue(string label, int maxValue, int value)
    {
      lock (this)
      {
        // Each field is written only when it differs, so an unchanged call leaves the status
        // object untouched.
        if (_Status.Operation != label)
        {
          _Status.Operation = label;
        }

        if (_Status.MaxValue != maxValue)
        {
          _Status.MaxValue = maxValue;
        }

        if (_Status.Value != value)
        {
          _Status.Value = value;
        }
      }
    }

    public void Increase()
    {
      lock (this)
      {
        _Status.Value++;
      }
    }

    public void ErrorMessage(string message)
    {
      lock (this)
      {
        _Status.ErrorMessage = message;
      }
    }

    public void Hide()
    {}

    public bool Show()
    {
      while (!_Close) Thread.Sleep(10);

      return Result;
    }

    public void Close(bool result)
    {
      // Result is written before the volatile flag, so Show, once it sees the flag, also reads the
      // final result.
      Result = result;
      _Close = true;
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    { }

    #endregion
  }
}
