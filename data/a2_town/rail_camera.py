# The town's rail camera (CameraInterpolation): one setup with one area, whose corner cameras
# all show the ground from the same place. The rail camera editor rewrites the #CAMERAS block.
rail_camera = {
  'town':
  {
    'subsetups':
    (
      {
        'name': 'entrance',
        'visible': ('a2t_signpost',),
        'quads': {(1, 2, 3, 4): {}},
#CAMERAS town/entrance
        'cameras':
        {
          1:
          {
            'pos':Mogre.Vector3(0, 300, 600),
            'quat':Mogre.Quaternion(0.97325, -0.22975, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(-500, -500),
            'z':0.0,
          },
          2:
          {
            'pos':Mogre.Vector3(0, 300, 600),
            'quat':Mogre.Quaternion(0.97325, -0.22975, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(-500, 500),
            'z':0.0,
          },
          3:
          {
            'pos':Mogre.Vector3(0, 300, 600),
            'quat':Mogre.Quaternion(0.97325, -0.22975, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(500, 500),
            'z':0.0,
          },
          4:
          {
            'pos':Mogre.Vector3(0, 300, 600),
            'quat':Mogre.Quaternion(0.97325, -0.22975, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(500, -500),
            'z':0.0,
          },
        }
#/CAMERAS town/entrance
      },
    ),
  },
}
