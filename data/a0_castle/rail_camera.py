# The castle's rail camera (CameraInterpolation): the hall, whose camera pans along with the
# protagonists, and a close-up of the chest, which they leave through its exit button or the screen's
# edge.
# The rail camera editor rewrites the #CAMERAS blocks.
rail_camera = {
  'castle':
  {
    'music': ('castle',),
    'subsetups':
    (
      {
        'name': 'hall',
        'visible': ('a0_lever', 'guard01', 'a0_key', 'a0_chest', 'bystander01'),
        'ambient': ('wind',),
        'oneliner': ('bystander01', 'bystander02'),
        # Where the team goes when it leaves the close-up (ModeGame.ExitCloseup reads it once the
        # rail camera is back here).
        'meeting place': Mogre.Vector3(100, 0, -50),
        'quads': {(1, 2, 3, 4): {}},
#CAMERAS castle/hall
        'cameras':
        {
          1:
          {
            'pos':Mogre.Vector3(-150, 300, 600),
            'quat':Mogre.Quaternion(0.97325, -0.22975, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(-500, -500),
            'z':0.0,
          },
          2:
          {
            'pos':Mogre.Vector3(-150, 300, 600),
            'quat':Mogre.Quaternion(0.97325, -0.22975, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(-500, 500),
            'z':0.0,
          },
          3:
          {
            'pos':Mogre.Vector3(150, 300, 600),
            'quat':Mogre.Quaternion(0.97325, -0.22975, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(500, 500),
            'z':0.0,
          },
          4:
          {
            'pos':Mogre.Vector3(150, 300, 600),
            'quat':Mogre.Quaternion(0.97325, -0.22975, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(500, -500),
            'z':0.0,
          },
        }
#/CAMERAS castle/hall
      },
      {
        'name': 'chest',
        'closeup': True,
        'visible': ('a0_chest',),
        'quads': {(1, 2, 3, 4): {}},
#CAMERAS castle/chest
        'cameras':
        {
          1:
          {
            'pos':Mogre.Vector3(230, 80, -120),
            'quat':Mogre.Quaternion(0.95106, -0.30902, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(150, -300),
            'z':0.0,
          },
          2:
          {
            'pos':Mogre.Vector3(230, 80, -120),
            'quat':Mogre.Quaternion(0.95106, -0.30902, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(150, -150),
            'z':0.0,
          },
          3:
          {
            'pos':Mogre.Vector3(230, 80, -120),
            'quat':Mogre.Quaternion(0.95106, -0.30902, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(300, -150),
            'z':0.0,
          },
          4:
          {
            'pos':Mogre.Vector3(230, 80, -120),
            'quat':Mogre.Quaternion(0.95106, -0.30902, 0, 0),
            'fov':0.8,
            'trigger':Mogre.Vector2(300, -300),
            'z':0.0,
          },
        }
#/CAMERAS castle/chest
      },
    ),
  },
}
