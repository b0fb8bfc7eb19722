using ElreRia.Application.Catalog.Dtos;
using ElreRia.Application.Pricing;
using ElreRia.Application.Stock.Dtos;
using ElreRia.Desktop.Services;
using ElreRia.Domain.Entities;
using ElreRia.Domain.Enums;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Selects which products the product list shows by stock level.
/// </summary>
public enum StockFilter { All, Alerts, Low, Out }
