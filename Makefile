# make test: builds everything (device stand-in, stand-ins, project, host, tests) and runs the tests.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
HOST = mono host/bin/Debug/net48/Host.exe

.PHONY: all native build test desktop mobile console

all: build

native:
	$(MAKE) -s -C stubs/device OUT=$(CURDIR)/build/native

build: native
	dotnet build TelvoMex.slnx -nologo -v q -clp:NoSummary

test: build
	mono $(XUNIT) tests/bin/Debug/net48/Tests.dll -noshadow -parallel none

desktop: build
	$(HOST)

mobile: build
	$(HOST) --mobile

console: build
	mono src/ConsoleCS/bin/Debug/net48/ConsoleCS.exe
