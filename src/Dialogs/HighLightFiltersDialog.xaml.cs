/*
 * Edits an ordered collection of highlight filters, with a list on one side and editor controls
 * for message text, originators, process and thread IDs, and severity and category settings. Each
 * time the list selection changes, the editors are first saved into the previously shown filter
 * and then loaded from the newly selected one. Before building the view, the originators, process
 * IDs and process/thread ID pairs used by every filter are merged into the data provider, so the
 * editors can offer those values. The caller's collection is changed in place by new, delete and
 * drag reordering. Closing saves the editors into the shown filter, and OK sets DialogResult to
 * true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Rendario.Infra.LogViewer.Classes;
using Rendario.Infra.LogViewer.Controls;

namespace Rendario.Infra.LogViewer.Dialogs
{
	/// <summary>
	/// Interaction logic for HighLightFiltersDialog.xaml
	/// </summary>
	public partial class HighLightFiltersDialog
	{
		/// <summary>
		/// The caller's own collection, so inserts, removals and reordering apply to it directly.
		/// </summary>
		private HighLightFilterCollection filters;
		private ListViewDragDropManager<HighLightFilter> dragMgr;
		private readonly LogReaderDataProvider dataProvider;
		/// <summary>
		/// Filter whose values are in the editors, or null when none is shown; SaveFilter writes
		/// the editors back into it.
		/// </summary>
		private HighLightFilter currentValue;

		public HighLightFiltersDialog(HighLightFilterCollection flts, LogReaderDataProvider dtProvider)
		{
			InitializeComponent();
			currentValue = null;
			filters = flts;
			dataProvider = dtProvider;
			// Must come before InitView, which reads the provider's All* lists that this extends.
			ExtendDataProvider();
			InitView();
		}

		private void ExtendDataProvider()
		{
			var initLoggingOrigAccum = new HashSet<string>();
			// One set gathers values across all filters, so duplicates collapse and an empty
			// collection adds an empty set.
			HashSet<string> loggingOriginators = filters.Aggregate(initLoggingOrigAccum, 
				(result, filter) =>
				{
					result.UnionWith(filter.LoggingOriginatorFilter.Values); // add Originators of all filters into one set
					return result;
				});
			dataProvider.AddLoggingOriginators(loggingOriginators);

			var initInfraOrigAccum = new HashSet<string>();
			HashSet<string> infraOriginators = filters.Aggregate(initInfraOrigAccum,
				(result, filter) =>
				{
					result.UnionWith(filter.InfraOriginatorFilter.Values);
					return result;
				});
			dataProvider.AddInfraOriginators(infraOriginators);

			var initLoggingPID = new HashSet<uint>();
			HashSet<uint> loggingPIDs = filters.Aggregate(initLoggingPID,
				(result, filter) => 
				{
					result.UnionWith(filter.LoggingProcessThreadFilter.ProcessIDs);
					return result;
				});
			dataProvider.AddLoggingProcessIDs(loggingPIDs);

			var initInfraPID = new HashSet<uint>();
			HashSet<uint> infraPIDs = filters.Aggregate(initInfraPID,
				(result, filter) =>
				{
					result.UnionWith(filter.InfraProcessThreadFilter.ProcessIDs);
					return result;
				});
			dataProvider.AddInfraProcessIDs(infraPIDs);

			// Tuple compares by value, so equal (process, thread) pairs from different filters are
			// stored once.
			var initLoggingTID = new HashSet<Tuple<uint,uint>>();
			HashSet<Tuple<uint, uint>> loggingThreadIDs = filters.Aggregate(initLoggingTID,
				(result, filter) =>
				{
					result.UnionWith(filter.LoggingProcessThreadFilter.ProcessThreadIDs);
					return result;
				});
			dataProvider.AddLoggingProcessThreadIDs(loggingThreadIDs);

			var initInfraTID = new HashSet<Tuple<uint, uint>>();
			HashSet<Tuple<uint, uint>> infraThreadIDs = filters.Aggregate(initInfraTID,
				(result, filter) =>
				{
					result.UnionWith(filter.InfraProcessThreadFilter.ProcessThreadIDs);
					return result;
				});
			dataProvider.AddInfraProcessThreadIDs(infraThreadIDs);
		}

		private void InitView()
		{
			originatorFltCtrl.InitializeView(dataProvider.AllOriginators);
			processThreadFltCtrl.InitializeView(dataProvider.AllProcessIDs, dataProvider.AllProcessThreadIDs);
			loggingSeverityCategoryFltCtrl.InitializeView(LogReaderDataProvider.LoggingSeverityNames, 
				LogReaderDataProvider.LoggingCategoryNames);
			infraSeverityCategoryFltCtrl.InitializeView(LogReaderDataProvider.InfraSeverityNames,
				LogReaderDataProvider.InfraCategoryNames);
			brushComboBox.ItemsSource = MyBrushConverter.BrushesList;
			hlFiltersView.ItemsSource = filters;
			// Selecting the first filter raises SelectionChanged, which loads it into the editors.
			if (filters.Count > 0)
				hlFiltersView.SelectedIndex = 0;
			dragMgr = new ListViewDragDropManager<HighLightFilter>(hlFiltersView) {ShowDragAdorner = true, DragAdornerOpacity = 1};
		}

		private void okButtonClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			e.Handled = true;
		}

		private void deleteBtnClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			// Cleared before the selection moves, so the SelectionChanged raised below does not
			// save the editors into the filter being deleted.
			currentValue = null;
			var selIndex = hlFiltersView.SelectedIndex;
			if (selIndex != -1)
			{
				// Deleting index 1 of 3 selects index 2, which becomes index 1 after removal;
				// deleting the last of 3 selects index 1; deleting the only filter selects -1.
				hlFiltersView.SelectedIndex = (selIndex + 1) < filters.Count ? selIndex + 1 : selIndex - 1;
				filters.RemoveAt(selIndex);
			}
		}

		private void newBtnClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			// Saves now and clears currentValue, so the SelectionChanged raised by the new
			// selection does not save a second time.
			SaveFilter(currentValue);
			currentValue = null;
			var newFilter = new HighLightFilter();
			var curIndex = hlFiltersView.SelectedIndex;
			// The new filter goes right after the selected one, or at the end when nothing is
			// selected.
			if ((curIndex >= 0) && (curIndex < filters.Count))
			{
				filters.Insert(curIndex + 1, newFilter);
				hlFiltersView.SelectedIndex = curIndex + 1;
			}
			else
			{
				filters.Add(newFilter);
				hlFiltersView.SelectedIndex = filters.Count - 1;
			}
		}

		private void LoadFilter(HighLightFilter newValue)
		{
			if (newValue != null)
			{
				// Copies the filter's parts into the editor controls; a null filter clears every
				// editor instead.
				FiltersDataConverter.Load(messageTextFltCtrl.Filter, newValue.MessageFilter);
				FiltersDataConverter.Load(originatorFltCtrl.Filter,
					newValue.LoggingOriginatorFilter, newValue.InfraOriginatorFilter); 
				FiltersDataConverter.Load(processThreadFltCtrl.Filter,
					newValue.LoggingProcessThreadFilter, newValue.InfraProcessThreadFilter); 
				FiltersDataConverter.Load(loggingSeverityCategoryFltCtrl.Filter, newValue.LoggingCategoryMasks);
				FiltersDataConverter.Load(infraSeverityCategoryFltCtrl.Filter, newValue.InfraCategoryMasks);
				
			}
			else
			{
				messageTextFltCtrl.Filter.Clear();
				originatorFltCtrl.Filter.Clear();
				processThreadFltCtrl.Filter.Clear();
				loggingSeverityCategoryFltCtrl.Filter.Clear();
				infraSeverityCategoryFltCtrl.Filter.Clear();
			}
			// Both severity/category views are refreshed whether the editors were loaded or
			// cleared.
			loggingSeverityCategoryFltCtrl.UpdateView();
			infraSeverityCategoryFltCtrl.UpdateView();
		}

		private void SaveFilter(HighLightFilter oldValue)
		{
			if (oldValue != null)
			{
				// Message text with validation errors is not saved, so the filter keeps its
				// previous message filter, while the other parts are always saved.
				if (!messageTextFltCtrl.HasValidationErrors)
					FiltersDataConverter.Save(messageTextFltCtrl.Filter, oldValue.MessageFilter);
				FiltersDataConverter.Save(originatorFltCtrl.Filter,
					oldValue.LoggingOriginatorFilter, oldValue.InfraOriginatorFilter, dataProvider);
				FiltersDataConverter.Save(processThreadFltCtrl.Filter,
					oldValue.LoggingProcessThreadFilter, oldValue.InfraProcessThreadFilter, dataProvider);
				FiltersDataConverter.Save(loggingSeverityCategoryFltCtrl.Filter, oldValue.LoggingSeverityCategoryFilter);
				FiltersDataConverter.Save(infraSeverityCategoryFltCtrl.Filter, oldValue.InfraSeverityCategoryFilter);
			}
		}

		private void WindowClosing(object sender, CancelEventArgs e)
		{
			// Focus moves to OK first, then the editors' contents are written into the shown
			// filter.
			okButton.Focus();
			SaveFilter(currentValue);
		}

		private void hlFiltersView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Save must run before currentValue is reassigned, otherwise the edits would go into
			// the newly selected filter.
			SaveFilter(currentValue);
			currentValue = hlFiltersView.SelectedValue as HighLightFilter;
			LoadFilter(currentValue);
		}
	}
}
