/*
 * Picks the WPF style for each log message row. With highlighting on, a message gets the style
 * returned by the first matching highlight filter test, and any other item gets the even-row
 * style. With highlighting off, rows alternate between the odd and even styles by message index.
 */
using System.Windows;
using System.Windows.Controls;

namespace Rendario.Infra.LogViewer.Classes
{
    internal class LogMessageStyleSelector : StyleSelector
    {
        HighLightFilterCollection highLightFilters;
        Style baseStyle;
        Style evenMessagesStyle;
        Style oddMessagesStyle;

        /// <summary>
        /// Starts true in the constructor and decides which of the two branches SelectStyle takes
        /// for every row.
        /// </summary>
        bool enableHighLightFilter;

        public LogMessageStyleSelector(HighLightFilterCollection hlFilters, Style dfltStyle, Style evenMsgStyle, Style oddMsgStyle)
        {
            highLightFilters = hlFilters;
            baseStyle = dfltStyle;
            evenMessagesStyle = evenMsgStyle;
            oddMessagesStyle = oddMsgStyle;
            enableHighLightFilter = true;
        }

        public bool EnableHighLightFilter
        {
            set { enableHighLightFilter = value; }
            get { return enableHighLightFilter; }
        }

        /// <summary>
        /// Items that are not VirtualMessage get the even style in both modes: highlighting skips
        /// them, and their index counts as 0.
        /// </summary>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            VirtualMessage msg = item as VirtualMessage;
            if (enableHighLightFilter)
            {
                if (msg != null)
                {
                    if (highLightFilters.HasActiveFilters)
                    {
                        LogReader.LogMessage lm = msg.Data;
                        Style retVal = highLightFilters.TestFilters(lm);
                        if (retVal != null)
                        {
                            return retVal;
                        }
                    }
                }

                return evenMessagesStyle;
            }
            else
            {
                int index = 0;
                if (msg != null)
                {
                    index = msg.Index;
                }

                // Index 3 gives 3 % 2 = 1 and the odd style, while index 4 gives 0 and the even
                // style.
                if (index % 2 != 0)
                {
                    return oddMessagesStyle;
                }

                return evenMessagesStyle;
            }
        }
    }
}
