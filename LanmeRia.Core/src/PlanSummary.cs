using System;

namespace LanmeRia.Core;

/// <summary>What the pairing line says when it has paired: which product the desk is running and whose.</summary>
public sealed record PlanSummary(string Phone, string ProductId, int Devices, DateTimeOffset Expires);
