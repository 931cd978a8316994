/*
 * Event data naming a unit to look up; the name is fixed at construction, while Unit is settable
 * to supply the match.
 */
using System;

namespace LorroMex.Units
{
   public class FindUnitEventArgs : EventArgs
   {
      private readonly string _unitName;

      #region Public Constructors
      public FindUnitEventArgs(string unitName)
      {
         _unitName = unitName;
      }
      #endregion // Public Constructors

      #region Public Properties
      public Unit Unit { get; set; }
      public string UnitName { get { return _unitName; } }
      #endregion // Public Properties
   }
}
