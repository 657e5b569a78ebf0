using BepInEx.Configuration;

internal static class SettingMove {
	// Move the setting oldSection.oldKey to `to`: a value that was saved at its old place is taken over,
	// and the old entry leaves the file.
	internal static void Move(ConfigFile config, string oldSection, string oldKey, ConfigEntryBase to) {
		var save = config.SaveOnConfigSet;
		// Held off so binding, taking over and removing write the file at most once, below, and
		// only when an old value was found.
		config.SaveOnConfigSet = false;
		try {
			var was = config.Bind(oldSection, oldKey, "\u0001", "Old place of a moved setting.");
			var had = was.Value != "\u0001"; // "\u0001" is not a value a setting can be set to
			if (had) to.SetSerializedValue(was.GetSerializedValue());
			config.Remove(was.Definition);
			if (had) config.Save();
		} finally {
			config.SaveOnConfigSet = save;
		}
	}
}
