/*
 * Grid control that catches any exception thrown while painting and logs it, so the exception does
 * not leave OnPaint.
 */
using System;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    public class VALRIBEXUltraGrid : UltraGrid
    {
        public VALRIBEXUltraGrid()
        {
        }

        // catch exceptions thrown while painting and log them
        protected override void OnPaint(PaintEventArgs pe)
        {
            try
            {
                base.OnPaint(pe);
            }
            catch (Exception e)
            {
                // The exception is written out as error-level log text; the rest of that paint
                // pass is skipped.
                Logger.append(RenriRa.dumpException(e),Logger.ERROR);
            }
        }
    }

}
