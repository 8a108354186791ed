/*
 * Lamp-output settings. NormalisedSlots always returns 16 slots, dropping extra list entries and
 * padding missing ones with None.
 */
namespace Dorroren.WinUI;

using System.Collections.Generic;
using Dorroren.WinUI.PacDrive;

public sealed class PacDriveSettings
{
	public bool Enabled { get; set; }

	public List<PacDriveLampId> Slots { get; set; } = new(PacDriveOutput.DefaultSlots());
	public PacDriveLampId[] NormalisedSlots() {
		var result = new PacDriveLampId[PacDriveOutput.SlotCount];
		for (var index = 0; index < result.Length; index++) {
			result[index] = index < Slots.Count ? Slots[index] : PacDriveLampId.None;
		}
		return result;
	}
}
