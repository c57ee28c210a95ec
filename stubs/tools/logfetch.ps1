#!/usr/bin/env python3
# Stand-in for logfetch.ps1 as EventLogCollector starts it through PowerShell ("<request> -exectype agent"):
# reads the request file, takes the lines of each log named in filter.logName from eventlogs/<name>.txt beside
# this script ("time|level|id|provider|message"), POSTs them to "url" as fetchevent-collection, writes the answer to "respath".
import json, os, sys, urllib.request

args = sys.argv[1:]
req = json.load(open(args[0]))
folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "eventlogs")
events = []
for log in req["filter"]["logName"]:
    path = os.path.join(folder, os.path.basename(str(log)) + ".txt")
    if os.path.isfile(path):
        for line in open(path, errors="replace").read().splitlines():
            f = line.split("|", 4)
            if len(f) == 5:
                events.append({"LogName": log, "TimeCreated": f[0], "Level": f[1], "EventID": int(f[2]) if f[2].isdigit() else f[2],
                               "Provider": f[3], "Message": f[4]})
body = {"Action": "fetchevent-collection", "guid": req.get("guid"), "opid": req.get("opid"), "Events": events,
        "Filter": req["filter"], "AgentType": "Opswat_Endpoint_Security_(Windows)"}
try:
    r = urllib.request.urlopen(urllib.request.Request(req["url"], json.dumps(body).encode(), {"Content-Type": "application/json"}), timeout=60)
    answer = r.read().decode("utf-8", "replace")
except Exception as ex:
    answer = json.dumps({"success": False, "result": str(ex)})
with open(req["respath"], "w") as f:
    f.write(answer)
