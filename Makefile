# `make test` builds the script, the stand-ins, the example host and the tests into out/ and runs
# the tests under mono; `make run` starts the example host with the script (COMMANDS=file to
# read commands from a file instead of the keyboard).
OUT := out
NATIVE := $(OUT)/libwinmm.so $(OUT)/libkernel32.so $(OUT)/libdinput8.so $(OUT)/libuser32.so $(OUT)/WheelMod.dll.config
NUGET = $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
export LD_LIBRARY_PATH := $(CURDIR)/$(OUT)
export DOTNET_CLI_TELEMETRY_OPTOUT := 1
export DOTNET_NOLOGO := 1

.PHONY: test run
test: $(NATIVE)
	dotnet build -v q tests/Tests.csproj
	mono $(NUGET)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe $(OUT)/Tests.dll -noshadow

run: $(NATIVE)
	dotnet build -v q stubs/GameHost/GameHost.csproj
	mono $(OUT)/GameHost.exe $(OUT)/WheelMod.dll $(COMMANDS)

$(OUT)/lib%.so: stubs/native/%.c
	mkdir -p $(OUT)
	gcc -shared -fPIC -O2 -Wall -o $@ $<

$(OUT)/WheelMod.dll.config: stubs/native/WheelMod.dll.config
	mkdir -p $(OUT)
	cp $< $@
