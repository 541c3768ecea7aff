# make test: builds everything (device stand-in, stand-ins, project, host, tests) and runs the tests.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
HOST = mono host/bin/Debug/net48/Host.exe
SHELL = /bin/bash

.PHONY: all native build test desktop mobile console

all: build

native:
	$(MAKE) -s -C stubs/device OUT=$(CURDIR)/build/native

build: native
	dotnet build TelvoMex.slnx -nologo -v q -clp:NoSummary

test: build
	set -o pipefail; mono $(XUNIT) tests/bin/Debug/net48/Tests.dll -noshadow -parallel none | tee build/tests.log; rc=$$?; \
	sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' build/tests.log \
	  | awk '{ print $$1 - $$2 - $$3 " passed, " $$2 + $$3 " failed" }'; exit $$rc

desktop: build
	$(HOST)

mobile: build
	$(HOST) --mobile

console: build
	mono src/ConsoleCS/bin/Debug/net48/ConsoleCS.exe
