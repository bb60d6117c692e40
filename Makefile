# Builds the program, its tests and the stand-ins in stubs/; `make test` also runs the tests under Xvfb.
# Mono finds the spooler stand-in through LD_LIBRARY_PATH, under both spellings that RawPrinter imports.
export LD_LIBRARY_PATH := $(CURDIR)/stubs/bin

build: stubs/bin/libwinspool.drv.so
	dotnet build tests

test: build
	stubs/printers /tmp/mivilin-printers
	xvfb-run -a dotnet test tests --no-build

stubs/bin/libwinspool.drv.so: stubs/winspool.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -Wall -Wextra -o $@ $<
	ln -sf libwinspool.drv.so stubs/bin/libwinspool.Drv.so

.PHONY: build test
