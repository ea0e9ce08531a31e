/*
 * Lists three trip entry modes: new entry, closing, and editing.
 */
using VEHICLELOGAPP.Models;
using VEHICLELOGAPP.Services;
using VEHICLELOGAPP.ViewModels;

namespace VEHICLELOGAPP;

public enum TripEntryMode
{
    Entry,
    Close,
    Edit
}
