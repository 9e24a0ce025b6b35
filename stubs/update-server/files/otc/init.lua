-- OTC sample start script
print("OTC Dorvalor")
