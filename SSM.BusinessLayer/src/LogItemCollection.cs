/*
 * Holds log items and selects those to alert on. GetAlerts keeps every Warning and the first
 * Critical of each monitor title, and drops all later items with that title.
 */
using System;
using System.Collections.ObjectModel;
using SSM.BusinessLayer.Enums;

namespace SSM.BusinessLayer
{
    public class LogItemCollection : Collection<LogItem>
    {
        #region Internal Methods

        public void AddRange(LogItemCollection items)
        {
            foreach (LogItem item in items)
            {
                Add(item);
            }
        }

        public LogItemCollection GetAlerts()
        {
            LogItemCollection filteredCollection = new LogItemCollection();
            // The scan removes entries, so it works on a copy and leaves this collection
            // unchanged.
            LogItemCollection allItems = new LogItemCollection();

            foreach (LogItem item in this)
            {
                allItems.Add(item);
            }

            for (int i = 0; i < allItems.Count; i++)
            {
                if (allItems[i].Severity == AlertSeverity.Critical)
                {
                    filteredCollection.Add(allItems[i]);
                    for (int j = i + 1; j < allItems.Count; j++)
                    {
                        if (allItems[i].MonitoredItem.Title ==
                            allItems[j].MonitoredItem.Title)
                        {
                            // Later items with the same Title are removed whatever their severity.
                            // For example, [A Warning, A Critical, A Warning, B Critical, B
                            // Critical] yields A Warning, A Critical, B Critical. The j-- rechecks
                            // the index that the removal shifted down.
                            allItems.RemoveAt(j);
                            j--;
                        }
                    }
                }

                if (allItems[i].Severity == AlertSeverity.Warning)
                {
                    filteredCollection.Add(allItems[i]);
                }
            }

            return filteredCollection;
        }

        #endregion
    }
}
