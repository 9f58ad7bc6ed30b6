# The stand-ins' install folder and Mono's registry, both under build/ and git-ignored.
export LD_LIBRARY_PATH := $(CURDIR)/build/engine
export MONO_REGISTRY_PATH := $(CURDIR)/build/registry
KEY := $(MONO_REGISTRY_PATH)/LocalMachine/software/wow6432node/src/dalladex/1.0

.PHONY: stubs test example

# Builds the engine and loader stand-ins and registers the engine, as an installer would.
stubs:
	mkdir -p $(LD_LIBRARY_PATH) $(KEY)
	gcc -shared -fPIC -Wall -o $(LD_LIBRARY_PATH)/DalladexEngine.dll stubs/DalladexEngine.c
	gcc -shared -fPIC -Wall -o $(LD_LIBRARY_PATH)/libkernel32.so stubs/kernel32.c -ldl
	echo '<values><value name="InstallDir64" type="string">$(LD_LIBRARY_PATH)</value></values>' > $(KEY)/values.xml

test: stubs
	dotnet test tests

example: stubs
	dotnet build examples/RunModule
	mono examples/RunModule/bin/Debug/net48/RunModule.exe examples/RunModule/sample.xml
