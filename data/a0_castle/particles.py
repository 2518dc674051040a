# The castle's particle systems (Location.LoadParticles), made while a new visit loads; a saved one
# brings them along.
from Ceville import Location
from Ceville.GameObjects import ParticleFacet

ParticleFacet("a0_smoke", Location.CurrentlyLoadingLocation, "a0_castle/smoke", Mogre.Vector3(-280, 0, -280), Mogre.Quaternion.IDENTITY)
