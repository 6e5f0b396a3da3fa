/*
 * Stand-in for libgpiod.so.2, which the GPIO driver loads for its interrupt helper: this kernel
 * has no GPIO chip, so the real library fails. The three calls the driver makes when it starts
 * are enough; nothing here drives a pin (the register emulator, gpioemu.py, does).
 *
 *   cc -shared -fPIC -o libgpiod.so.2 libgpiod.c
 */
static int chip;

void *gpiod_chip_open_by_number(unsigned int number) { (void)number; return &chip; }
int gpiod_chip_num_lines(void *c) { (void)c; return 54; }
void gpiod_chip_close(void *c) { (void)c; }
