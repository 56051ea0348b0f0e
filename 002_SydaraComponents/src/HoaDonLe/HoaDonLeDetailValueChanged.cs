/*
 * Event payload pairing a detail row with its new decimal value.
 */
namespace Sydara.Components.HoaDonLe;

public readonly record struct HoaDonLeDetailValueChanged(HoaDonBanDetailRow Row, decimal Value);
