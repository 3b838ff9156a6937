{
 "version": "1.7",
 "octreeDir": "data",
 "projection": "",
 "points": 40,
 "boundingBox": {
  "lx": 0,
  "ly": 0,
  "lz": 0,
  "ux": 2,
  "uy": 2,
  "uz": 2
 },
 "tightBoundingBox": {
  "lx": 0.2,
  "ly": 0.2,
  "lz": 1,
  "ux": 1.8,
  "uy": 1.8,
  "uz": 1.5
 },
 "pointAttributes": [
  "POSITION_CARTESIAN",
  "COLOR_PACKED"
 ],
 "spacing": 0.2,
 "scale": 0.001,
 "hierarchyStepSize": 5
}
