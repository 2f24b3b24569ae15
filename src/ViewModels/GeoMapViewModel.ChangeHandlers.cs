/*
 * Reacts to changes of the view model's observable properties: it cascades the city, district and
 * mahalle location filters, keeps the date range ordered, switches route mode and sends focus
 * requests to the map. Most handlers raise change notifications for dependent computed properties
 * so bindings refresh, then call filtering or route-analysis helpers. The location handlers share
 * _suppressLocationFilterSync so that resetting child selections doesn't set off nested rebuilds.
 * _suppressMapFocus and _suppressProjectChange silence map focus and project reloads in the same
 * way. A new route analysis updates the filtered steps and selects the first step, and that
 * selection then focuses the map.
 */
using System.Windows;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.Analysis;

namespace GartaTro.UI.ViewModels;

public partial class GeoMapViewModel : ObservableObject
{
    partial void OnSelectedCityOptionChanged(LocationFilterOption? value)
    {
        // Raised before the guard so the indicator refreshes even when a cascading reset from
        // another handler causes the change.
        OnPropertyChanged(nameof(IsLocationFilterActive));

        if (_suppressLocationFilterSync)
            return;

        // The flag makes the district and mahalle handlers, fired by the assignments below, return
        // early. The filter is then applied once here instead of once per level.
        _suppressLocationFilterSync = true;
        try
        {
            RebuildDistrictOptions(value?.Value);
            SelectedDistrictOption = AvailableDistricts.FirstOrDefault();

            // Passing a null district rebuilds the mahalle options for the whole city.
            RebuildMahalleOptions(value?.Value, null);
            SelectedMahalleOption = AvailableMahalles.FirstOrDefault();
        }
        finally
        {
            // Cleared in finally so a throwing rebuild doesn't leave every later location change
            // ignored.
            _suppressLocationFilterSync = false;
        }

        OnPropertyChanged(nameof(IsLocationFilterActive));
        ApplyLocationFilter(true);
    }

    partial void OnSelectedDistrictOptionChanged(LocationFilterOption? value)
    {
        OnPropertyChanged(nameof(IsLocationFilterActive));

        if (_suppressLocationFilterSync)
            return;

        _suppressLocationFilterSync = true;
        try
        {
            // Keeps the current city and narrows the mahalle options to the new district.
            RebuildMahalleOptions(SelectedCityOption?.Value, value?.Value);
            SelectedMahalleOption = AvailableMahalles.FirstOrDefault();
        }
        finally
        {
            _suppressLocationFilterSync = false;
        }

        OnPropertyChanged(nameof(IsLocationFilterActive));
        ApplyLocationFilter(true);
    }

    partial void OnSelectedMahalleOptionChanged(LocationFilterOption? value)
    {
        OnPropertyChanged(nameof(IsLocationFilterActive));

        if (_suppressLocationFilterSync)
            return;

        // Mahalle has no dependent level, so nothing needs suppressing before the filter is
        // applied.
        ApplyLocationFilter(true);
    }

    partial void OnIsLeftPanelOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(LeftPanelToggleText));
        OnPropertyChanged(nameof(LeftPanelArrowIcon));
        OnPropertyChanged(nameof(LeftPanelToggleTooltip));
    }

    partial void OnStartDateChanged(DateTime value)
    {
        // Setting StartDate re-enters this handler with the clamped value. Example: a start below
        // ProjectMinDate becomes ProjectMinDate, and the re-entered call raises EndDate if EndDate
        // precedes it.
        if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            StartDate = ProjectMinDate.Value;
        else if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            StartDate = ProjectMaxDate.Value;
        else if (EndDate < value)
            EndDate = value;
    }

    partial void OnEndDateChanged(DateTime value)
    {
        // Mirrors the start handler: moving EndDate before StartDate pulls StartDate back, so
        // StartDate never exceeds EndDate.
        if (ProjectMinDate.HasValue && value < ProjectMinDate.Value)
            EndDate = ProjectMinDate.Value;
        else if (ProjectMaxDate.HasValue && value > ProjectMaxDate.Value)
            EndDate = ProjectMaxDate.Value;
        else if (value < StartDate)
            StartDate = value;
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnIsRouteModeChanged(bool value)
    {
        // Co-location-only filtering is off during route mode and comes back on when route mode
        // ends.
        OnlyCoLocations = !value;
        OnPropertyChanged(nameof(CanShowRightPanelToggle));
        OnPropertyChanged(nameof(CanShowRightRouteButton));
        OnPropertyChanged(nameof(RightRoutePanelToggleText));
        OnPropertyChanged(nameof(RightPanelArrowIcon));
        OnPropertyChanged(nameof(RightPanelToggleTooltip));
    }

    partial void OnCurrentRouteAnalysisChanged(SubscriberRouteAnalysis? value)
    {
        OnPropertyChanged(nameof(HasRouteAnalysis));
        OnPropertyChanged(nameof(CanShowRightPanelToggle));
        OnPropertyChanged(nameof(CanShowRightRouteButton));
        OnPropertyChanged(nameof(RightRoutePanelToggleText));
        OnPropertyChanged(nameof(RightPanelArrowIcon));
        OnPropertyChanged(nameof(RightPanelToggleTooltip));

        UpdateFilteredRouteSteps();

        // The panel opens only for an analysis with steps. Selecting the first step then focuses
        // the map through OnSelectedRouteStepChanged.
        if (value is not null && value.Steps.Count > 0)
        {
            IsRightRoutePanelOpen = true;
            SelectedRouteStep = value.Steps.FirstOrDefault();
        }
    }

    partial void OnIsRightRoutePanelOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(RightRoutePanelToggleText));
        OnPropertyChanged(nameof(CanShowRightPanelToggle));
        OnPropertyChanged(nameof(CanShowRightRouteButton));
        OnPropertyChanged(nameof(RightPanelArrowIcon));
        OnPropertyChanged(nameof(RightPanelToggleTooltip));
    }

    partial void OnRouteSearchTextChanged(string value) => UpdateFilteredRouteSteps();

    partial void OnRouteFilterTypeChanged(string value) => UpdateFilteredRouteSteps();

    partial void OnConsolidateRouteStayPointsChanged(bool value)
    {
        // Rebuilds with the same subscriber, trajectories and dates, changing only the
        // consolidation flag. Nothing happens outside route mode or without trajectories.
        if (IsRouteMode && _trajectories.Count > 0 && CurrentRouteAnalysis is not null)
        {
            CurrentRouteAnalysis = _routeAnalysisService.BuildRouteAnalysis(
                CurrentRouteAnalysis.PhoneNumber,
                CurrentRouteAnalysis.SubscriberName,
                _trajectories,
                StartDate,
                EndDate,
                CurrentProjectName,
                value);
        }
    }

    partial void OnSelectedRouteStepChanged(SubscriberRouteStep? value)
    {
        if (value is not null && value.HasCoordinates)
        {
            RequestFocusRouteStep?.Invoke(value.Latitude, value.Longitude, value.StepNumber);

            // Matches a station within 0.0001 degrees on each axis, so a step at latitude 41.00005
            // matches a station at 41.0. The first match wins.
            var matchingResult = Results.FirstOrDefault(b =>
                b.HasCoordinates &&
                Math.Abs(b.Latitude - value.Latitude) < 0.0001 &&
                Math.Abs(b.Longitude - value.Longitude) < 0.0001);

            if (matchingResult is not null)
            {
                RequestFocusPoint?.Invoke(matchingResult.Id);
            }
        }
    }

    partial void OnSelectedResultChanged(GeoBaseStationItem? value)
    {
        OnPropertyChanged(nameof(HasSelectedResult));

        // Lets code change the selection without moving the map, while HasSelectedResult is still
        // notified.
        if (_suppressMapFocus)
            return;

        if (value is not null && value.HasCoordinates)
        {
            RequestFocusPoint?.Invoke(value.Id);
        }
    }

    partial void OnCoLocationBreakdownTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasCoLocationBreakdown));
    }

    partial void OnCurrentProjectNameChanged(string? value)
    {
        // Skips reloads before initialization and while the name is set under suppression.
        if (_suppressProjectChange || !_isInitialized)
            return;
        // The returned task is discarded, so the setter returns before the project change
        // finishes.
        _ = HandleProjectChangedAsync(value);
    }

}
