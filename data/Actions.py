# Walk triggers and motion settings of the current location, read by the C# actions (Move.cs,
# Turn.cs) and saved with the location (Location.SaveLocationState).

# Checked while the player walks: [sceneObjectId, functionName] (the object's local 20x20 square)
# or [minX, maxX, minZ, maxZ, functionName]. The function is looked up in main, called with no
# arguments, and returns (removeTrigger, interruptWalk).
triggerAreas = []

# Trigger state of the scripts, saved and restored as it is.
triggers = {}

# {characterId: {animationName: speed}}; Move falls back to its own speed.
moveSpeeds = {}

# {characterId: {animationName: acceleration}}; Turn falls back to its own.
turnAccelerations = {}


def SetTriggerData(areas, trigs):
    """Puts back the triggers of a saved location, or empty ones for a new location."""
    global triggerAreas, triggers
    triggerAreas = areas
    triggers = trigs
