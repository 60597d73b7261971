/* Stand-in for Canon's EdsImage.dll on Linux: the bridge only checks that the file exists, so it is an empty
   shared library. See the README. */
