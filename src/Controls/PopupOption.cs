/*
 * Pairs a value of any type with the text shown for it.
 */
namespace VEHICLELOGAPP;

public readonly record struct PopupOption<T>(T Value, string Text);
