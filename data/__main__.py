# The scripts' main scope. It is run anew for every game location (Python.init), before the
# location's rail_camera.py and script.py, which run in the same scope. The game (C#) calls and
# reads the names defined here.
import clr
import System

# The game's own assemblies are loaded already: they are referenced as they are.
for assembly in System.AppDomain.CurrentDomain.GetAssemblies():
    if assembly.GetName().Name in ("Ceville", "Mogre"):
        clr.AddReference(assembly)

import Mogre
from Ceville import Ogre, FacetOfInterest
from Ceville.Sound import SoundManager
import Trampoline
import Actions

# The running generators and actions, advanced every frame.
actions = Trampoline.Scheduled()

# A location starts without triggers; loading a saved location puts its own back.
Actions.SetTriggerData([], {})

# The status of every object, {id: int}, for the whole game. When a game goes on, the game puts
# its saved status in place before the location's script runs.
status = {}

# The name of the protagonists' team, saved with the location.
team = ""


class Data(object):
    """The settings of the current act: its attributes are saved with the location."""


data = Data()


class Globals(object):
    """Flags of the whole game, kept across locations."""

    def __init__(self):
        # Regions of the world map that can be travelled to.
        self.MapStandingstonesEnabled = False
        self.MapElvenclearingEnabled = False
        self.MapGraveyardEnabled = False
        self.MapOasisEnabled = False


globals = Globals()


class Combinations(object):
    """A location's item combinations: items[idOrType][idOrType] = interactable."""

    def __init__(self, items):
        self.items = items


def Schedule(action):
    """Runs a generator or an IAction, from the next frame on."""
    actions.Add(action)


def DelayedInit():
    # The location is shown black while it loads.
    Schedule(FadeFromBlack())


def CleanUp():
    actions.threads = []


def FadeFromBlack():
    for step in range(10, -1, -1):
        Ogre.SetAlpha("Ceville/GUI/black", step / 10.0, True)
        yield 0.05


def ActionPlayer(interaction):
    """Plays an interaction that the game scheduled."""
    yield interaction


def Defer(clickType, pickedId, useWith, interactions, modeGame, run):
    """A click or a walk of the player: returns the interactions to run (here the game's own), or
    None to refuse it."""
    return interactions


def PlayDialogLineNew(interaction, index):
    """One line of a dialog box: its generators and sounds start beside it, then after the line's
    wait its text shows (and is spoken) for as long as the game says."""
    match, generators, wait, sounds = interaction.CheckLineGetImmediateData(index)
    if not match:
        return
    for generator in generators or ():
        if generator is not None:
            yield Trampoline.Parallel(generator)
    for delay, volume, name in sounds or ():
        yield Trampoline.Parallel(LineSound(interaction, float(delay), volume, name))
    yield float(wait)
    length, timedGestures, speaker, sound = interaction.PlayDialogLine(index)
    yield float(length)
    interaction.StopDialogLine(index, sound)


def LineSound(interaction, delay, volume, name):
    yield delay
    sound = SoundManager.PlayLineEffect(name, volume, 0.0)
    if sound is not None:
        interaction.RegisterLineSound(sound)


def Fixation(id):
    """Someone a character keeps looking at."""
    return FacetOfInterest.CreateFacetOfInterest(id, 20.0, 40.0, 0.2)


def CasualInterest(id):
    """Something a character glances at now and then."""
    return FacetOfInterest.CreateFacetOfInterest(id, 1.0, 4.0, 0.5)


def SetActSettingsData(data, saved):
    """Puts back the saved attributes of data."""
    data.__dict__.update(saved)


def KeyDownModeEdit(e, modifier):
    """Every key pressed in the scene editor (ModeEdit), after the editor has handled it."""
    print("KeyDownModeEdit", e.KeyCode, modifier)
