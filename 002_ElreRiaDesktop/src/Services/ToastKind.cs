/*
 * Four severity levels a toast notification can take, Info to Error.
 */
namespace ElreRia.Desktop.Services;

public enum ToastKind { Info, Success, Warning, Error }
