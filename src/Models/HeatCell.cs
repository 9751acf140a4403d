/*
 * One heatmap grid cell: its coordinates, the average price of its pins and how many there are.
 */
namespace PennyMap.Server.Models;

public record HeatCell(double CellLat, double CellLng, decimal AvgPriceUsd, int Count);
