/*
 * Declares one asynchronous refresh operation that a page can implement.
 */
using VEHICLELOGAPP.Models;
using VEHICLELOGAPP.Services;
using VEHICLELOGAPP.ViewModels;

namespace VEHICLELOGAPP;

public interface ISilentRefreshPage
{
    Task RefreshSilentlyAsync();
}
