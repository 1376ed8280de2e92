/*
 * Event data holding one Decision entity, set in the constructor and exposed read-only through
 * DecisionEntity.
 */
using System;
using SelraNia.Common.Entities;


namespace SelraNia.Server.Logic
{
  public class AfterCreateDecisionEventArgs : EventArgs
  {
    private Decision decision;

    public AfterCreateDecisionEventArgs(Decision decision)
    {
      this.decision = decision;
    }

    public Decision DecisionEntity
    {
      get
      {
        return decision;
      }
    }
  }
}
