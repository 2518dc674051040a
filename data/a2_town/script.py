# The town's script: Ceville and a signpost to the world map, its light, its dialog boxes, the
# interactions of its objects and its item combinations (InteractionManager).
from Ceville import Location, ProtagonistGroup, Inventory, ModeMap
from Ceville.GameObjects import MeshFacet, AnimationFacet

town = Location.CurrentlyLoadingLocation
town.Context = "council_int"


def Start():
    """The first frame of a first visit, once the location is built (building it destroys the
    entities made before): Ceville, the signpost, and Ceville's group with its inventory."""
    global ceville_group, ceville_inventory
    MeshFacet("ceville", town, "character.mesh", Mogre.Vector3(0, 0, 100), Mogre.Quaternion.IDENTITY)
    AnimationFacet("ceville", town)
    MeshFacet("a2t_signpost", town, "box.mesh", Mogre.Vector3(-200, 0, 150), Mogre.Quaternion.IDENTITY).SetScale(Mogre.Vector3(0.5, 2, 0.5))

    ceville_group = ProtagonistGroup(town, "ceville")
    ceville_group.Name = "ceville"
    ceville_group.SetGlobalAccessHandles("ceville_group")
    ceville_inventory = Inventory("inventory_ceville", "ceville")
    ceville_inventory.SetGlobalAccessHandles("ceville_inventory")
    ceville_group.Inventory = ceville_inventory
    yield None


# Entered again, the location gets its objects and its group back from the state it was left in
# (Location.LoadLocationState), and has no groups yet while this runs: they are made on the first
# visit only.
if town.ProtagonistGroups is not None:
    Schedule(Start())


def OpenMap():
    Location.ActiveLocation.ModeSelector.SetMode(clr.GetClrType(ModeMap))


boxes = {}

interactions = {
    "a2t_signpost": {
        "name": {"en": "the signpost"},
        "interaction": "transit",
        "position": Mogre.Vector3(-170, 0, 150),
        "use": {1: {"en": "Where to next?"}, "postscript": "OpenMap()"},
        "look": {1: {"en": "A signpost to the rest of the world."}},
    },
}

combinations = Combinations({})
