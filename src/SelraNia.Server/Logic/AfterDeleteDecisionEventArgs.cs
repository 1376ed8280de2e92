/*
 * Event data holding a list of Doc entities and an error message, both set in the constructor. The
 * Doc list is exposed under the name Decisions.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Entities;


namespace SelraNia.Server.Logic
{
  public class AfterDeleteDecisionEventArgs : EventArgs
  {
    private List<Doc> docs;
    private string errorMsg;

    public AfterDeleteDecisionEventArgs(List<Doc> docs, string errorMsg)
    {
      this.docs = docs;
      this.errorMsg = errorMsg;
    }

    public List<Doc> Decisions
    {
      get
      {
        return docs;
      }
    }

    public string ErrorMsg
    {
      get
      {
        return errorMsg;
      }
    }
  }
}
