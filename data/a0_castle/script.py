# The castle's script: its light, its dialog boxes, the interactions of its objects and its item
# combinations (InteractionManager). The castle has no boxes, interactions or combinations yet.
from Ceville import Location

Location.CurrentlyLoadingLocation.Context = "castle"

boxes = {}

interactions = {}

combinations = Combinations({})
