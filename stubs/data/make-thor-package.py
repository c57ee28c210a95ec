#!/usr/bin/env python3
# Builds the stand-in Thor analysis package that ThorAnalysisCollector downloads (GET <api>/analysis/thor-primary/package/1.0.0):
# zips thor-package/ into files/analysis/thor-primary/package/1.0.0, byte for byte the same on every run.
import os, zipfile

here = os.path.dirname(os.path.abspath(__file__))
source = os.path.join(here, "thor-package")
target = os.path.join(here, "files", "analysis", "thor-primary", "package", "1.0.0")
os.makedirs(os.path.dirname(target), exist_ok=True)
with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as z:
    for folder, _, files in sorted(os.walk(source)):
        for name in sorted(files):
            path = os.path.join(folder, name)
            info = zipfile.ZipInfo(os.path.relpath(path, source).replace(os.sep, "/"), (2024, 1, 1, 0, 0, 0))
            info.external_attr = 0o644 << 16
            info.compress_type = zipfile.ZIP_DEFLATED
            z.writestr(info, open(path, "rb").read())
print(target)
