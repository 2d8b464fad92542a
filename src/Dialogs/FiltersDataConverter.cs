/*
 * Extension methods that copy filter settings between the dialog's UI FilterData objects and the
 * reader's filter objects, with one Load/Save pair for each filter kind. Several UI panels edit
 * two reader filters at once, one for logging sources and one for infra sources. Load merges both
 * into a single selection, and Save splits that selection back by intersecting it with the values
 * the LogReaderDataProvider reports for each source.
 */
using System;
using System.Collections.Generic;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Classes;
using Rendario.Infra.LogViewer.Controls;

namespace Rendario.Infra.LogViewer.Dialogs
{
    static class FiltersDataConverter
    {
        #region Message Text Filters
        public static void Load(this MessageTextFilterControl.FilterData data, MessageTextFilter includeFilter)
        {
            data.CaseSensitive = includeFilter.CaseSensitive;
            data.UseRegex = includeFilter.UseRegex;
            data.IsIncludeFilter = includeFilter.FilterType.Equals(FilterType.Include);
            data.IsExcludeFilter = includeFilter.FilterType.Equals(FilterType.Exclude);
            // Only the text box that matches the filter type gets the pattern and the other is
            // cleared; e.g. an Exclude filter with pattern abc sets PatternExclude to abc and
            // Pattern to an empty string.
            data.Pattern = includeFilter.FilterType.Equals(FilterType.Include) ? includeFilter.Pattern : "";
            data.PatternExclude = includeFilter.FilterType.Equals(FilterType.Exclude) ? includeFilter.Pattern : "";
        }

        public static void Save(this MessageTextFilterControl.FilterData data, MessageTextFilter filter)
        {
            filter.CaseSensitive = data.CaseSensitive;
            filter.UseRegex = data.UseRegex;
            // Anything not marked include is saved as Exclude with the exclude text box's pattern,
            // even when IsExcludeFilter is also false.
            filter.Pattern = data.IsIncludeFilter ? data.Pattern : data.PatternExclude;
            filter.FilterType = data.IsIncludeFilter ? FilterType.Include : FilterType.Exclude;
        }
        #endregion

        #region Originator Filters
        public static void Load(this OriginatorFilterControl.FilterData data, OriginatorFilter loggingFilter, OriginatorFilter infraFilter)
        {
            // The HashSet merges originators present in both filters, so the UI shows each name
            // once.
            var originators = new HashSet<string>();
            originators.UnionWith(loggingFilter.Values);
            originators.UnionWith(infraFilter.Values);


            data.Originators.SelectedItems = originators;
        }

        public static void Save(this OriginatorFilterControl.FilterData data, OriginatorFilter loggingFilter, OriginatorFilter infraFilter, LogReaderDataProvider dataProvider)
        {
            HashSet<string> selectedItems = data.Originators.SelectedItems;

            // Copies are intersected so the UI set is left unchanged; e.g. selected {A,B} with
            // logging originators {A} and infra originators {A,C} gives logging {A} and infra {A},
            // and B, which neither source reports, is dropped.
            var loggingOriginators = new HashSet<string>(selectedItems);
            loggingOriginators.IntersectWith(dataProvider.LoggingOriginators);
            loggingFilter.Values = loggingOriginators;

            var infraOriginators = new HashSet<string>(selectedItems);
            infraOriginators.IntersectWith(dataProvider.InfraOriginators);
            infraFilter.Values = infraOriginators;
        }
        #endregion

        #region Process Thread Filters
        public static void Load(this ProcessThreadFilterControl.FilterData data, ProcessThreadFilter loggingFilter, ProcessThreadFilter infraFilter)
        {
            var pids = new HashSet<uint>();
            pids.UnionWith(loggingFilter.ProcessIDs);
            pids.UnionWith(infraFilter.ProcessIDs);

            // Tuple<uint,uint> compares by its two values, so the same process/thread pair coming
            // from both filters collapses into one entry.
            var ptids = new HashSet<Tuple<uint, uint>>();
            ptids.UnionWith(loggingFilter.ProcessThreadIDs);
            ptids.UnionWith(infraFilter.ProcessThreadIDs);

            data.ProcessIDs.SelectedItems = pids;
            data.ThreadIDs.SelectedItems = ptids;
        }

        public static void Save(this ProcessThreadFilterControl.FilterData data, ProcessThreadFilter loggingFilter, ProcessThreadFilter infraFilter, LogReaderDataProvider dataProvider)
        {
            var uiPids = data.ProcessIDs.SelectedItems;
            var uiPtids = data.ThreadIDs.SelectedItems;

            // Same split as for originators, done separately for process IDs and for
            // process/thread pairs against each source's known values.
            var loggingPids = new HashSet<uint>(uiPids);
            loggingPids.IntersectWith(dataProvider.LoggingProcessIDs);
            var loggingPtids = new HashSet<Tuple<uint,uint>>(uiPtids);
            loggingPtids.IntersectWith(dataProvider.LoggingProcessThreadIDs);

            loggingFilter.ProcessIDs = loggingPids;
            loggingFilter.ProcessThreadIDs = loggingPtids;

            var infraPids = new HashSet<uint>(uiPids);
            infraPids.IntersectWith(dataProvider.InfraProcessIDs);
            var infraPtids = new HashSet<Tuple<uint,uint>>(uiPtids);
            infraPtids.IntersectWith(dataProvider.InfraProcessThreadIDs);

            infraFilter.ProcessIDs = infraPids;
            infraFilter.ProcessThreadIDs = infraPtids;
        }
        #endregion

        #region Severity/Category Filters
        public static void Load(this SeverityCategoryFilterControl.FilterData data, CategoryMasks categoryMasks)
        {
            // Hands categoryMasks to the UI collection as its editable mask; Save later reads it
            // back from there.
            data.Categories.EditableMask = categoryMasks;
        }

        public static void Save(this SeverityCategoryFilterControl.FilterData data, SeverityCategoryFilter filter)
        {
            CategoryMasks masks = data.Categories.EditableMask;
            // Nothing is saved when the collection has no editable mask.
            if (masks == null) return;
            masks.Save();
        }
        #endregion
    }
}
