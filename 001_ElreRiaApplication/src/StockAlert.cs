/*
 * Immutable record that pairs a product variant with an alert kind and message text.
 */
using ElreRia.Domain;

namespace ElreRia.Application;

public sealed record StockAlert(ProductVariant Variant, string Kind, string Message);
