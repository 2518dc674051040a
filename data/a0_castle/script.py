# The castle's script: its characters and their groups, its objects, its light, its dialog boxes,
# the interactions of its objects and its item combinations (InteractionManager).
from Ceville import Location, ProtagonistGroup, Inventory, ModeGame
from Ceville.GameObjects import GameObject, MeshFacet, AnimationFacet, LookatFacet, ReflectionFacet, ColourModulationFacet
from Ceville.Sound import SongManager, AmbientManager

castle = Location.CurrentlyLoadingLocation
castle.Context = "castle"


def Place(id, mesh, x, z, scale=None):
    facet = MeshFacet(id, castle, mesh, Mogre.Vector3(x, 0, z), Mogre.Quaternion.IDENTITY)
    if scale is not None:
        facet.SetScale(scale)
    if mesh == "character.mesh":
        AnimationFacet(id, castle)
        # The head follows the talk.
        LookatFacet(id)


# Pebbles fill Ceville's inventory bar beyond one page.
pebbles = tuple("a0_pebble%d" % i for i in range(1, 11))


def Start():
    """The first frame of a new visit, once the castle is built (building it destroys the entities
    made before): the characters and objects, the two groups with their inventories (they need the
    castle running), the items Ceville brings along, and the chat of the two bystanders."""
    global ceville_group, lilly_group, team, ceville_inventory, lilly_inventory
    # Ceville, whom Ambrosius follows, and Lilly: two groups, each with an inventory and portraits.
    Place("ceville", "character.mesh", 0, 100)
    Place("ambrosius", "character.mesh", -30, 130)
    Place("lilly", "character.mesh", -200, 100)
    Place("guard01", "character.mesh", -150, -150)
    Place("bystander01", "character.mesh", 180, 120)
    Place("bystander02", "character.mesh", 230, 120)
    Place("a0_lever", "box.mesh", 120, 0, Mogre.Vector3(0.5, 1.5, 0.5))
    # The lever fades in the hall's light (ToggleLight).
    GameObject.Get("a0_lever").GetFacet[MeshFacet]().EntitySetMaterialName("a0_castle/lever_alpha4")
    ColourModulationFacet("a0_lever")
    Place("a0_key", "box.mesh", -40, -40, Mogre.Vector3(0.4, 0.2, 0.4))
    Place("a0_chest", "box.mesh", 230, -230, Mogre.Vector3(1.5, 1, 1))
    # The chest's lid (20 high) mirrors the hall.
    GameObject.Get("a0_chest").GetFacet[MeshFacet]().EntitySetMaterialName("a0_castle/chest_alpha")
    ReflectionFacet("a0_chest", Mogre.Vector3.UNIT_Y, -20, 256, "a0_castle/chest_alpha", 1)
    Place("a0_signpost", "box.mesh", -250, 150, Mogre.Vector3(0.5, 2, 0.5))

    ceville_group = ProtagonistGroup(castle, "ceville", "ambrosius")
    ceville_group.Name = "ceville"
    ceville_group.SetGlobalAccessHandles("ceville_group")
    lilly_group = ProtagonistGroup(castle, "lilly")
    lilly_group.Name = "lilly"
    lilly_group.SetGlobalAccessHandles("lilly_group")
    team = ceville_group.Name

    ceville_inventory = Inventory("inventory_ceville", "ceville")
    ceville_inventory.SetGlobalAccessHandles("ceville_inventory")
    ceville_group.Inventory = ceville_inventory
    lilly_inventory = Inventory("inventory_lilly", "lilly")
    lilly_inventory.SetGlobalAccessHandles("lilly_inventory")
    lilly_group.Inventory = lilly_inventory
    for item in ("a0_string",) + pebbles:
        ceville_inventory.Add(item)
    # Added after the game has looked at the rail camera's one-liners this frame, so started here.
    castle.BackgroundInteractions.Add("a0_bystanders_chat", "bystander01", "bystander02")
    castle.BackgroundInteractions.Activate("a0_bystanders_chat")
    yield None


# A new visit: a saved one brings its characters, objects and groups along.
if castle.ProtagonistGroups is not None:
    Schedule(Start())


for character in ("ceville", "ambrosius", "lilly"):
    Actions.moveSpeeds[character] = {"walk": 40, "run": 90}


def ChangeGroup(group):
    """The player has switched to another group (Tab): the team is now that group."""
    global team
    team = group.Name


def ContextHook(context, subcontext):
    """The rail camera has moved to another set-up: its music and ambient sounds follow."""
    SongManager.ForceFadeDefault()
    AmbientManager.ForceFadeDefault()


def Take(id):
    """An object of the scene goes into the current group's inventory."""
    GameObject.Get(id).GetFacet[MeshFacet]().Hide()
    castle.ProtagonistGroups.CurrentGroup.Inventory.Add(id)


def ToggleLight():
    """The lever switches the light between two of the contexts the game knows; in the hall's light
    the lever fades."""
    castle.Context = "hall" if castle.Context == "castle" else "castle"
    lever = GameObject.Get("a0_lever").GetFacet[ColourModulationFacet]()
    lever.SetColour(3, 0.5 if castle.Context == "hall" else 1.0)
    lever.SetColourModulation()


def ShakeCamera():
    castle.ModeSelector.GetMode[ModeGame]().SetShakeCamera(3.0, 1.0, 8.0, 2.0)


boxes = {
    "a0_lever_use": {
        "script": "ToggleLight(); ShakeCamera()",
        "letterbox": True,
        1: {"en": "Let's see what this lever does.", "camera": "lever"},
        2: {"en": "The light has changed!", "sound": "lever"},
    },
    "a0_guard_hello": {
        1: {"en": "Good day!"},
        2: {"character": "guard01", "en": "What do you want?"},
        "gotos": "a0_guard_options",
    },
    "a0_guard_options": {
        "gotos": ("a0_guard_castle", "a0_guard_weather", {"box": "a0_guard_bye", "repetitive": True}),
    },
    "a0_guard_castle": {
        1: {"en": "Tell me about the castle."},
        2: {"character": "guard01", "en": "It is old and draughty."},
        "gotos": "a0_guard_options",
    },
    "a0_guard_weather": {
        1: {"en": "Nice weather, isn't it?"},
        2: {"character": "guard01", "en": "I wouldn't know. I stand guard indoors."},
        "gotos": "a0_guard_options",
    },
    "a0_guard_bye": {
        1: {"en": "Goodbye."},
    },
    "a0_key_take": {
        "script": "Take($ID$)",
        1: {"en": "I'll take that."},
    },
    "a0_key_chest": {
        1: {"en": "The key fits! But the chest is empty."},
    },
    "a0_key_string": {
        "script": "ceville_inventory.Remove('a0_string')",
        1: {"en": "Now the key hangs on a string."},
    },
    "a0_bystander_talk": {
        1: {"en": "Hello there."},
        2: {"character": "bystander01", "en": "Not now, we are talking."},
    },
    # The bystanders' chat in the background, over and over.
    "a0_bystanders_chat": {
        "character": "bystander01",
        1: {"en": "Nice weather today.", "checkpoint": True, "wait": 2},
        2: {"character": "bystander02", "en": "Is it?"},
        3: {"en": "No."},
        "gotos": "a0_bystanders_chat",
    },
}

interactions = {
    "a0_lever": {
        "name": {"en": "the lever"},
        "position": Mogre.Vector3(100, 0, 20),
        "use": "a0_lever_use",
        "look": {1: {"en": "An old lever in the wall."}},
    },
    "guard01": {
        "type": "person",
        "name": {"en": "the guard"},
        "position": Mogre.Vector3(-130, 0, -120),
        "use": "a0_guard_hello",
        "look": {1: {"en": "A guard. He looks bored."}},
    },
    "a0_key": {
        "name": {"en": "the key"},
        "interaction": "take",
        "position": Mogre.Vector3(-40, 0, -20),
        "use": "a0_key_take",
        "look": {1: {"en": "A small iron key."}},
        "feedback_inv": {"en": "{0:u}"},
    },
    "a0_string": {
        "name": {"en": "the string"},
        "look": {1: {"en": "A piece of string."}},
        "feedback_inv": {"en": "{0:u}"},
    },
    "a0_chest": {
        "name": {"en": "the chest"},
        "position": Mogre.Vector3(230, 0, -200),
        "use": {1: {"en": "It's locked."}},
        "look": {1: {"en": "A heavy chest."}},
    },
    "bystander01": {
        "type": "person",
        "name": {"en": "the bystander"},
        # In front of him and to the side, where he turns his head to whoever talks to him.
        "position": Mogre.Vector3(210, 0, 150),
        "use": "a0_bystander_talk",
        "look": {1: {"en": "He is chatting with his friend."}},
    },
}
for pebble in pebbles:
    interactions[pebble] = {"name": {"en": "a pebble"}, "look": {1: {"en": "Just a pebble."}}}

combinations = Combinations({
    "a0_key": {
        "a0_chest": {"position": Mogre.Vector3(230, 0, -200), "use": "a0_key_chest"},
        "a0_string": {"use": "a0_key_string"},
    },
    # Anything held out to a person.
    "person": {"item": {"use": {1: {"en": "I'd rather keep that."}}}},
})


# The way to the world map (ModeMap): using the signpost opens it.
from Ceville import ModeMap

rail_camera["visible"] = ("a0_signpost",)
interactions["a0_signpost"] = {
    "name": {"en": "the signpost"},
    "interaction": "transit",
    "position": Mogre.Vector3(-220, 0, 150),
    "use": {1: {"en": "Where to next?"}, "postscript": "OpenMap()"},
    "look": {1: {"en": "A signpost to the world beyond the castle."}},
}


def OpenMap():
    Location.ActiveLocation.ModeSelector.SetMode(clr.GetClrType(ModeMap))
