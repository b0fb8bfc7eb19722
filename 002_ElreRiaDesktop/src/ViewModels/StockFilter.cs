/*
 * Filter options for a stock list, ranging from All to Out.
 */
using ElreRia.Desktop.Services;

namespace ElreRia.Desktop.ViewModels;

public enum StockFilter { All, Alerts, Low, Out }
